using System.Text.Json.Serialization;

namespace AuthClient.Models.Common;

/// <summary>
/// Тип провайдера двухфакторной аутентификации
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TwoFactorProviderType
{
    /// <summary>
    /// Не выбран
    /// </summary>
    None,

    /// <summary>
    /// Telegram код верификации
    /// </summary>
    Telegram,

    /// <summary>
    /// Authy токен
    /// </summary>
    Authy,

    /// <summary>
    /// Email код верификации
    /// </summary>
    Email,

    /// <summary>
    /// SMS код верификации
    /// </summary>
    Sms
}
