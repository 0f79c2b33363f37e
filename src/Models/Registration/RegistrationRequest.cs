namespace AuthClient.Models.Registration;

/// <summary>
/// Заявка на регистрацию, которую подает заявитель
/// </summary>
public class RegistrationRequest
{
    /// <summary>
    /// Telegram ID заявителя (null, если заявка подается не из Telegram)
    /// </summary>
    public long? TelegramId { get; set; }

    /// <summary>
    /// Имя
    /// </summary>
    public string FirstName { get; set; } = string.Empty;

    /// <summary>
    /// Фамилия
    /// </summary>
    public string LastName { get; set; } = string.Empty;

    /// <summary>
    /// Желаемое имя пользователя
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// Email
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// Пароль
    /// </summary>
    public string? Password { get; set; }

    /// <summary>
    /// Номер телефона
    /// </summary>
    public string? PhoneNumber { get; set; }

    /// <summary>
    /// Код языка
    /// </summary>
    public string? LanguageCode { get; set; }

    /// <summary>
    /// Есть ли у пользователя Telegram Premium
    /// </summary>
    public bool IsPremium { get; set; }

    /// <summary>
    /// Сообщение заявителя администратору
    /// </summary>
    public string? UserMessage { get; set; }

    /// <summary>
    /// Источник регистрации
    /// </summary>
    public RegistrationSource Source { get; set; }
}
