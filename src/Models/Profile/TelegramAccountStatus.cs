using System.Text.Json.Serialization;

namespace AuthClient.Models.Profile;

/// <summary>
/// Статус Telegram аккаунта
/// Соответствует TelegramAccountStatus из proto файла Profile.cs
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TelegramAccountStatus
{
    // Не устанавливается явно - используется дефолтное значение 0

    /// <summary>
    /// Активный аккаунт
    /// Соответствует TELEGRAM_ACCOUNT_STATUS_ACTIVE (1)
    /// </summary>
    Active = 1,

    /// <summary>
    /// Заблокированный аккаунт
    /// Соответствует TELEGRAM_ACCOUNT_STATUS_BLOCKED (2)
    /// </summary>
    Blocked = 2,

    /// <summary>
    /// Временно приостановленный аккаунт
    /// Соответствует TELEGRAM_ACCOUNT_STATUS_SUSPENDED (3)
    /// </summary>
    Suspended = 3,

    /// <summary>
    /// Удаленный аккаунт
    /// Соответствует TELEGRAM_ACCOUNT_STATUS_DELETED (4)
    /// </summary>
    Deleted = 4
}
