using System;

namespace AuthClient.Exceptions;

/// <summary>
/// Исключение, возникающее при ошибках конфигурации AuthClient
/// </summary>
public class ConfigurationException : AuthClientException
{
    /// <inheritdoc/>
    public ConfigurationException(string message) : base(message)
    {
    }

    /// <inheritdoc/>
    public ConfigurationException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <inheritdoc/>
    public ConfigurationException(string message, string errorCode, string? errorDetails = null)
        : base(message, errorCode, errorDetails)
    {
    }

    /// <summary>
    /// Создает исключение для отсутствующего обязательного параметра конфигурации
    /// </summary>
    /// <param name="parameterName">Название параметра</param>
    /// <returns>Исключение</returns>
    public static ConfigurationException MissingParameter(string parameterName)
    {
        // None of these factories set ErrorDetails; the parameter name appears only in the
        // message.
        return new ConfigurationException(
            $"Required configuration parameter '{parameterName}' is missing",
            "CONFIG_MISSING_PARAMETER");
    }

    /// <summary>
    /// Создает исключение для неверного значения параметра конфигурации
    /// </summary>
    /// <param name="parameterName">Название параметра</param>
    /// <param name="reason">Причина ошибки</param>
    /// <returns>Исключение</returns>
    public static ConfigurationException InvalidParameter(string parameterName, string reason)
    {
        return new ConfigurationException(
            $"Configuration parameter '{parameterName}' is invalid: {reason}",
            "CONFIG_INVALID_PARAMETER");
    }

    /// <summary>
    /// Создает исключение для неверного URL сервера авторизации
    /// </summary>
    /// <param name="url">Неверный URL</param>
    /// <returns>Исключение</returns>
    public static ConfigurationException InvalidServerUrl(string url)
    {
        // The rejected URL is echoed verbatim into the message, so it appears wherever the message
        // is logged.
        return new ConfigurationException(
            $"Invalid server URL: {url}",
            "CONFIG_INVALID_SERVER_URL");
    }

    /// <summary>
    /// Создает исключение для неверного таймаута
    /// </summary>
    /// <param name="timeoutName">Название таймаута</param>
    /// <returns>Исключение</returns>
    public static ConfigurationException InvalidTimeout(string timeoutName)
    {
        // The value itself is not included; only the timeout name appears in the message.
        return new ConfigurationException(
            $"Invalid timeout value for '{timeoutName}'",
            "CONFIG_INVALID_TIMEOUT");
    }
}
