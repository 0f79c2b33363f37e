using System.Text.Json.Serialization;

namespace AuthClient.Models.Registration;

/// <summary>
/// Источник регистрации
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RegistrationSource
{
    /// <summary>
    /// Неизвестно
    /// </summary>
    Unknown,
    /// <summary>
    /// Регистрация через Telegram
    /// </summary>
    Telegram,
    /// <summary>
    /// Регистрация через веб-приложение
    /// </summary>
    Web,
    /// <summary>
    /// Регистрация через мобильное приложение
    /// </summary>
    Mobile,
    /// <summary>
    /// Регистрация через API
    /// </summary>
    Api
}
