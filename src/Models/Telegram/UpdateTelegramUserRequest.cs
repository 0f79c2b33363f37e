namespace AuthClient.Models.Telegram;

/// <summary>
/// Изменение данных пользователя Telegram. Незаполненные строки не меняются.
/// </summary>
public class UpdateTelegramUserRequest
{
    /// <summary>
    /// Telegram ID
    /// </summary>
    public long TelegramId { get; set; }

    /// <summary>
    /// Имя пользователя в Telegram
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// Имя
    /// </summary>
    public string? FirstName { get; set; }

    /// <summary>
    /// Фамилия
    /// </summary>
    public string? LastName { get; set; }

    /// <summary>
    /// Код языка
    /// </summary>
    public string? LanguageCode { get; set; }

    /// <summary>
    /// Номер телефона
    /// </summary>
    public string? PhoneNumber { get; set; }

    /// <summary>
    /// Есть ли у пользователя Telegram Premium
    /// </summary>
    public bool IsPremium { get; set; }
}
