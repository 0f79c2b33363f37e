using System;

namespace AuthClient.Exceptions;

/// <summary>
/// Исключение, возникающее при ошибках аутентификации
/// </summary>
public class AuthenticationException : AuthClientException
{
    /// <inheritdoc/>
    public AuthenticationException(string message) : base(message)
    {
    }

    /// <inheritdoc/>
    public AuthenticationException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <inheritdoc/>
    public AuthenticationException(string message, string errorCode, string? errorDetails = null)
        : base(message, errorCode, errorDetails)
    {
    }

    /// <summary>
    /// Создает исключение для неверных учетных данных
    /// </summary>
    /// <returns>Исключение</returns>
    public static AuthenticationException InvalidCredentials()
    {
        // All of these factories set ErrorCode but leave ErrorDetails null.
        return new AuthenticationException(
            "Invalid username or password",
            "AUTH_INVALID_CREDENTIALS");
    }

    /// <summary>
    /// Создает исключение для заблокированного аккаунта
    /// </summary>
    /// <returns>Исключение</returns>
    public static AuthenticationException AccountLocked()
    {
        return new AuthenticationException(
            "Account is locked",
            "AUTH_ACCOUNT_LOCKED");
    }

    /// <summary>
    /// Создает исключение для неактивного аккаунта
    /// </summary>
    /// <returns>Исключение</returns>
    public static AuthenticationException AccountInactive()
    {
        return new AuthenticationException(
            "Account is inactive",
            "AUTH_ACCOUNT_INACTIVE");
    }

    /// <summary>
    /// Создает исключение для истекшего токена
    /// </summary>
    /// <returns>Исключение</returns>
    public static AuthenticationException TokenExpired()
    {
        // Distinct codes let callers tell an expired token, which can be refreshed, from an
        // invalid one.
        return new AuthenticationException(
            "Authentication token has expired",
            "AUTH_TOKEN_EXPIRED");
    }

    /// <summary>
    /// Создает исключение для неверного токена
    /// </summary>
    /// <returns>Исключение</returns>
    public static AuthenticationException InvalidToken()
    {
        return new AuthenticationException(
            "Invalid authentication token",
            "AUTH_INVALID_TOKEN");
    }
}
