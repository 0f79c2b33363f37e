using System;
using Microsoft.Extensions.Logging;

namespace AuthClient.Exceptions;

/// <summary>
/// Базовый класс для исключений AuthClient
/// </summary>
public class AuthClientException : Exception
{
    /// <summary>
    /// Код ошибки
    /// </summary>
    public string? ErrorCode { get; set; }

    /// <summary>
    /// Детали ошибки
    /// </summary>
    public string? ErrorDetails { get; set; }

    /// <inheritdoc/>
    public AuthClientException(string message) : base(message)
    {
    }

    /// <inheritdoc/>
    public AuthClientException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <inheritdoc/>
    public AuthClientException(string message, string errorCode, string? errorDetails = null) : base(message)
    {
        // ErrorDetails is left null unless a value is given; catch blocks can branch on ErrorCode.
        ErrorCode = errorCode;
        ErrorDetails = errorDetails;
    }

    /// <inheritdoc/>
    public AuthClientException(string message, string errorCode, Exception innerException) : base(message, innerException)
    {
        // This overload never sets ErrorDetails.
        ErrorCode = errorCode;
    }
}
