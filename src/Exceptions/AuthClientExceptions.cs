using System;
using Grpc.Core;

namespace AuthClient.Exceptions;

/// <summary>
/// Исключения для коммуникации с сервером аутентификации
/// </summary>
public class ServerCommunicationException : AuthClientException
{
    /// <summary>
    /// Код статуса ответа сервера
    /// </summary>
    public int? StatusCode { get; set; }

    /// <summary>
    /// Leaves StatusCode null and ErrorCode unset beyond what the base constructor assigns.
    /// </summary>
    public ServerCommunicationException(string message) : base(message)
    {
    }

    public ServerCommunicationException(string message, Exception innerException) : base(message, innerException)
    {
    }

    public ServerCommunicationException(string message, string errorCode, string? errorDetails = null) 
        : base(message, errorCode, errorDetails)
    {
    }

    /// <summary>
    /// Ties the error code to the HTTP-style status: 503 gives ErrorCode "SERVER_ERROR_503".
    /// </summary>
    public ServerCommunicationException(string message, int statusCode) : base(message)
    {
        StatusCode = statusCode;
        ErrorCode = $"SERVER_ERROR_{statusCode}";
    }

    /// <summary>
    /// Создает исключение для недоступности сервера
    /// </summary>
    public static ServerCommunicationException ServerUnavailable(Exception? innerException = null)
    {
        // Always carries an inner exception: when none is passed, a generic one stands in, so
        // InnerException is never null here.
        return new ServerCommunicationException(
            "Authentication server is unavailable",
            innerException ?? new Exception("Server unavailable"));
    }

    /// <summary>
    /// Создает исключение для таймаута
    /// </summary>
    public static ServerCommunicationException Timeout(TimeSpan timeout)
    {
        // TotalSeconds is a double, so 30 seconds prints as "30" and 1.5 seconds as "1.5" in the
        // message.
        return new ServerCommunicationException(
            $"Request timed out after {timeout.TotalSeconds} seconds",
            "SERVER_TIMEOUT");
    }

    /// <summary>
    /// Создает исключение для сетевой ошибки
    /// </summary>
    public static ServerCommunicationException NetworkError(Exception innerException)
    {
        // The inner exception is required and kept as the cause; no error code is assigned by this
        // overload.
        return new ServerCommunicationException(
            "Network error occurred while communicating with server",
            innerException);
    }

    /// <summary>
    /// Создает исключение для ошибки протокола
    /// </summary>
    public static ServerCommunicationException ProtocolError(string details)
    {
        // Details go to the error details, not the message, so the message stays the same for
        // every protocol error.
        return new ServerCommunicationException(
            "Protocol error occurred",
            "SERVER_PROTOCOL_ERROR",
            details);
    }
}

/// <summary>
/// Исключения для работы с хранилищем токенов
/// </summary>
public class TokenStorageException : AuthClientException
{
    public TokenStorageException(string message) : base(message)
    {
    }

    public TokenStorageException(string message, Exception innerException) : base(message, innerException)
    {
    }

    public TokenStorageException(string message, string errorCode, string? errorDetails = null) 
        : base(message, errorCode, errorDetails)
    {
    }

    /// <summary>
    /// Создает исключение для ошибки чтения токенов
    /// </summary>
    public static TokenStorageException ReadError(Exception? innerException = null)
    {
        // With an inner exception the result has no STORAGE_* error code, only the cause. Without
        // one it has the code. Callers must not rely on both being set.
        return innerException != null 
            ? new TokenStorageException("Failed to read tokens from storage", innerException)
            : new TokenStorageException("Failed to read tokens from storage", "STORAGE_READ_ERROR");
    }

    /// <summary>
    /// Создает исключение для ошибки записи токенов
    /// </summary>
    public static TokenStorageException WriteError(Exception? innerException = null)
    {
        // Same rule as ReadError: the error code is set only when there is no inner exception.
        return innerException != null 
            ? new TokenStorageException("Failed to write tokens to storage", innerException)
            : new TokenStorageException("Failed to write tokens to storage", "STORAGE_WRITE_ERROR");
    }

    /// <summary>
    /// Создает исключение для ошибки шифрования
    /// </summary>
    public static TokenStorageException EncryptionError(Exception? innerException = null)
    {
        // Same rule: the code STORAGE_ENCRYPTION_ERROR appears only when no inner exception is
        // given.
        return innerException != null 
            ? new TokenStorageException("Failed to encrypt tokens", innerException)
            : new TokenStorageException("Failed to encrypt tokens", "STORAGE_ENCRYPTION_ERROR");
    }

    /// <summary>
    /// Создает исключение для ошибки расшифровки
    /// </summary>
    public static TokenStorageException DecryptionError(Exception? innerException = null)
    {
        // Same rule: the code STORAGE_DECRYPTION_ERROR appears only when no inner exception is
        // given.
        return innerException != null 
            ? new TokenStorageException("Failed to decrypt tokens", innerException)
            : new TokenStorageException("Failed to decrypt tokens", "STORAGE_DECRYPTION_ERROR");
    }

    /// <summary>
    /// Создает исключение для недоступного хранилища
    /// </summary>
    public static TokenStorageException StorageUnavailable(string storageType)
    {
        // The storage type name is put into the message as given, including empty or null.
        return new TokenStorageException(
            $"Token storage '{storageType}' is unavailable",
            "STORAGE_UNAVAILABLE");
    }
}
