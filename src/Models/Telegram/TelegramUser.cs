namespace AuthClient.Models.Telegram;

/// <summary>
/// Пользователь, известный по Telegram ID
/// </summary>
public class TelegramUser
{
    /// <summary>
    /// ID пользователя
    /// </summary>
    public string UserId { get; set; } = string.Empty;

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

    /// <summary>
    /// Активен ли пользователь
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Дата создания (UTC)
    /// </summary>
    public DateTime CreateDate { get; set; }

    /// <summary>
    /// Дата последнего входа (UTC), null если входа не было
    /// </summary>
    public DateTime? LastLoginDate { get; set; }
}
