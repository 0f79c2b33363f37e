using System;

namespace AuthClient.Exceptions;

/// <summary>
/// Исключение, возникающее при ошибках авторизации
/// </summary>
public class AuthorizationException : AuthClientException
{
    /// <inheritdoc/>
    public AuthorizationException(string message) : base(message)
    {
    }

    /// <inheritdoc/>
    public AuthorizationException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <inheritdoc/>
    public AuthorizationException(string message, string errorCode, string? errorDetails = null)
        : base(message, errorCode, errorDetails)
    {
    }

    /// <summary>
    /// Создает исключение для недостаточных прав доступа
    /// </summary>
    /// <returns>Исключение</returns>
    public static AuthorizationException InsufficientPermissions()
    {
        // Both InsufficientPermissions overloads share one code; only ErrorDetails tells them
        // apart.
        return new AuthorizationException(
            "Insufficient permissions to perform this operation",
            "AUTH_INSUFFICIENT_PERMISSIONS");
    }

    /// <summary>
    /// Создает исключение для недостаточных прав доступа с указанием требуемого права
    /// </summary>
    /// <param name="requiredPermission">Требуемое право</param>
    /// <returns>Исключение</returns>
    public static AuthorizationException InsufficientPermissions(string requiredPermission)
    {
        // The required permission is stored both in the message and in ErrorDetails, so it can be
        // read without parsing the text.
        return new AuthorizationException(
            $"Insufficient permissions. Required: {requiredPermission}",
            "AUTH_INSUFFICIENT_PERMISSIONS",
            requiredPermission);
    }

    /// <summary>
    /// Создает исключение для доступа запрещен
    /// </summary>
    /// <returns>Исключение</returns>
    public static AuthorizationException AccessDenied()
    {
        return new AuthorizationException(
            "Access denied",
            "AUTH_ACCESS_DENIED");
    }

    /// <summary>
    /// Создает исключение для доступа запрещен с причиной
    /// </summary>
    /// <param name="reason">Причина отказа в доступе</param>
    /// <returns>Исключение</returns>
    public static AuthorizationException AccessDenied(string reason)
    {
        // The reason also goes into ErrorDetails, so it is available without parsing the message.
        return new AuthorizationException(
            $"Access denied: {reason}",
            "AUTH_ACCESS_DENIED",
            reason);
    }
}
