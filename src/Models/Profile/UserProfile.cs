namespace AuthClient.Models.Profile;

/// <summary>
/// Профиль пользователя
/// </summary>
public class UserProfile
{
    /// <summary>
    /// ID пользователя
    /// </summary>
    public string UserId { get; set; } = string.Empty;

    /// <summary>
    /// Имя пользователя
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Email
    /// </summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// Личные данные (null, если не заполнены)
    /// </summary>
    public PersonProfile? Person { get; set; }

    /// <summary>
    /// Привязанные Telegram аккаунты
    /// </summary>
    public List<TelegramAccount> TelegramAccounts { get; set; } = new();
}
