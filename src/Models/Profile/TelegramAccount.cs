namespace AuthClient.Models.Profile;

/// <summary>
/// Telegram аккаунт, привязанный к пользователю
/// </summary>
public class TelegramAccount
{
    /// <summary>
    /// ID привязанного аккаунта (не Telegram ID)
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Telegram ID пользователя
    /// </summary>
    public long TelegramUserId { get; set; }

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
    /// Основной ли аккаунт
    /// </summary>
    public bool IsMain { get; set; }

    /// <summary>
    /// Статус аккаунта
    /// </summary>
    public TelegramAccountStatus Status { get; set; }

    /// <summary>
    /// Дата привязки (UTC)
    /// </summary>
    public DateTime CreateDate { get; set; }
}
