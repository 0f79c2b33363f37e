using AuthClient.Models.Auth;
using AuthClient.Models.ServiceToService;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат входа или обновления токенов
/// </summary>
public class AuthenticationResult : OperationResult
{
    /// <summary>
    /// Выданные токены (null при ошибке)
    /// </summary>
    public AuthTokens? Tokens { get; set; }

    /// <summary>
    /// Создает успешный результат с токенами
    /// </summary>
    public static AuthenticationResult CreateSuccess(AuthTokens tokens, string message)
    {
        return new AuthenticationResult { Success = true, Message = message, Tokens = tokens };
    }

    /// <summary>
    /// Создает результат с ошибкой
    /// </summary>
    public static new AuthenticationResult CreateError(string message, string? errorCode = null, string? errorDetails = null)
    {
        return new AuthenticationResult { Success = false, Message = message, ErrorCode = errorCode, ErrorDetails = errorDetails };
    }
}

/// <summary>
/// Результат завершения двухфакторной аутентификации
/// </summary>
public class CompleteTwoFactorResult : OperationResult
{
    /// <summary>
    /// Завершена ли двухфакторная аутентификация
    /// </summary>
    public bool IsCompleted { get; set; }

    /// <summary>
    /// Выданные токены (null, если код не принят)
    /// </summary>
    public AuthTokens? Tokens { get; set; }
}

/// <summary>
/// Результат проверки межсервисного доступа
/// </summary>
public class ServiceAccessValidationResult : OperationResult
{
    /// <summary>
    /// ID проверяемого сервиса
    /// </summary>
    public string ServiceId { get; set; } = string.Empty;

    /// <summary>
    /// ID вызывающего сервиса
    /// </summary>
    public string SourceServiceId { get; set; } = string.Empty;

    /// <summary>
    /// Название вызывающего сервиса
    /// </summary>
    public string SourceServiceName { get; set; } = string.Empty;

    /// <summary>
    /// Разрешения вызывающего сервиса
    /// </summary>
    public List<string> Permissions { get; set; } = new();

    /// <summary>
    /// До какого момента (UTC) результат можно держать в кэше
    /// </summary>
    public DateTime CacheUntil { get; set; }

    /// <summary>
    /// Результаты проверки по каждому разрешению
    /// </summary>
    public List<ServiceAccessValidation> Validations { get; set; } = new();

    /// <summary>
    /// Есть ли доступ по всем разрешениям
    /// </summary>
    public bool HasAllAccess { get; set; }

    /// <summary>
    /// Разрешен ли доступ (то же значение, что HasAllAccess)
    /// </summary>
    public bool IsAuthorized { get => HasAllAccess; set => HasAllAccess = value; }
}
