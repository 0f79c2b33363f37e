using AuthClient.Models.Auth;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат валидации токена на сервере
/// </summary>
public class TokenValidationResult : OperationResult
{
    /// <summary>
    /// Действителен ли токен
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    /// ID пользователя
    /// </summary>
    public string UserId { get; set; } = string.Empty;

    /// <summary>
    /// ID сервиса
    /// </summary>
    public string ServiceId { get; set; } = string.Empty;

    /// <summary>
    /// ID организации
    /// </summary>
    public string OrganizationId { get; set; } = string.Empty;

    /// <summary>
    /// Разрешения пользователя
    /// </summary>
    public List<string> Permissions { get; set; } = new();

    /// <summary>
    /// Роли пользователя
    /// </summary>
    public List<string> Roles { get; set; } = new();

    /// <summary>
    /// Создает результат для недействительного токена
    /// </summary>
    public static TokenValidationResult CreateInvalid(string message)
    {
        return new TokenValidationResult { Success = true, IsValid = false, Message = message };
    }

    /// <summary>
    /// Создает результат для действительного токена
    /// </summary>
    public static TokenValidationResult CreateValid(string userId, string serviceId, string organizationId, List<string> permissions, List<string> roles)
    {
        return new TokenValidationResult
        {
            Success = true,
            IsValid = true,
            Message = "Token is valid",
            UserId = userId,
            ServiceId = serviceId,
            OrganizationId = organizationId,
            Permissions = permissions,
            Roles = roles
        };
    }
}

/// <summary>
/// Результат проверки разрешения
/// </summary>
public class PermissionCheckResult : OperationResult
{
    /// <summary>
    /// Есть ли у пользователя разрешение
    /// </summary>
    public bool HasPermission { get; set; }

    /// <summary>
    /// Создает результат с выданным разрешением
    /// </summary>
    public static PermissionCheckResult CreateGranted(string message)
    {
        return new PermissionCheckResult { Success = true, HasPermission = true, Message = message };
    }

    /// <summary>
    /// Создает результат с отказом в разрешении
    /// </summary>
    public static PermissionCheckResult CreateDenied(string message)
    {
        return new PermissionCheckResult { Success = true, HasPermission = false, Message = message };
    }

    /// <summary>
    /// Создает результат с ошибкой проверки
    /// </summary>
    public static new PermissionCheckResult CreateError(string message, string? errorCode = null, string? errorDetails = null)
    {
        return new PermissionCheckResult { Success = false, Message = message, ErrorCode = errorCode, ErrorDetails = errorDetails };
    }
}

/// <summary>
/// Результат получения доступных пользователю сервисов
/// </summary>
public class UserServicesResult : OperationResult
{
    /// <summary>
    /// Доступные сервисы
    /// </summary>
    public List<UserServiceAccess> Services { get; set; } = new();

    /// <summary>
    /// ID пользователя
    /// </summary>
    public string UserId { get; set; } = string.Empty;

    /// <summary>
    /// Имя пользователя
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// ID организации
    /// </summary>
    public string OrganizationId { get; set; } = string.Empty;

    /// <summary>
    /// Создает успешный результат
    /// </summary>
    public static UserServicesResult CreateSuccess(List<UserServiceAccess> services, string userId, string organizationId, string message)
    {
        return new UserServicesResult { Success = true, Services = services, UserId = userId, OrganizationId = organizationId, Message = message };
    }

    /// <summary>
    /// Создает результат с ошибкой
    /// </summary>
    public static new UserServicesResult CreateError(string message, string? errorCode = null, string? errorDetails = null)
    {
        return new UserServicesResult { Success = false, Message = message, ErrorCode = errorCode, ErrorDetails = errorDetails };
    }
}

/// <summary>
/// Результат получения информации о токене
/// </summary>
public class TokenInfoResult : OperationResult
{
    /// <summary>
    /// Информация о токене
    /// </summary>
    public TokenInfo? TokenInfo { get; set; }

    /// <summary>
    /// Создает успешный результат
    /// </summary>
    public static TokenInfoResult CreateSuccess(TokenInfo tokenInfo, string message)
    {
        return new TokenInfoResult { Success = true, TokenInfo = tokenInfo, Message = message };
    }

    /// <summary>
    /// Создает результат с ошибкой
    /// </summary>
    public static new TokenInfoResult CreateError(string message, string? errorCode = null, string? errorDetails = null)
    {
        return new TokenInfoResult { Success = false, Message = message, ErrorCode = errorCode, ErrorDetails = errorDetails };
    }
}
