namespace AuthClient.Models.Auth;

/// <summary>
/// Данные профиля Telegram, передаваемые при входе через Telegram
/// </summary>
public class TelegramUserInfo
{
    /// <summary>
    /// Имя
    /// </summary>
    public string? FirstName { get; set; }

    /// <summary>
    /// Фамилия
    /// </summary>
    public string? LastName { get; set; }

    /// <summary>
    /// Имя пользователя в Telegram
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// Код языка
    /// </summary>
    public string? LanguageCode { get; set; }

    /// <summary>
    /// Есть ли у пользователя Telegram Premium
    /// </summary>
    public bool IsPremium { get; set; }
}
