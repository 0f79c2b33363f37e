using AuthClient.Models.Auth;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат обновления токенов
/// </summary>
public class TokenRefreshResult : OperationResult
{
    /// <summary>
    /// Новые токены
    /// </summary>
    public AuthTokens? Tokens { get; set; }

    /// <summary>
    /// Создает успешный результат
    /// </summary>
    public static TokenRefreshResult CreateSuccess(AuthTokens tokens, string message)
    {
        return new TokenRefreshResult { Success = true, Tokens = tokens, Message = message };
    }

    /// <summary>
    /// Создает результат с ошибкой
    /// </summary>
    public static new TokenRefreshResult CreateError(string message, string? errorCode = null, string? errorDetails = null)
    {
        return new TokenRefreshResult { Success = false, Message = message, ErrorCode = errorCode, ErrorDetails = errorDetails };
    }
}
