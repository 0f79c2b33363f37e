namespace AuthClient.Models.Registration;

/// <summary>
/// Заявка на регистрацию в том виде, в каком ее хранит сервер
/// </summary>
public class RegistrationInfo
{
    /// <summary>
    /// ID заявки
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Telegram ID заявителя
    /// </summary>
    public long TelegramId { get; set; }

    /// <summary>
    /// Имя
    /// </summary>
    public string FirstName { get; set; } = string.Empty;

    /// <summary>
    /// Фамилия
    /// </summary>
    public string LastName { get; set; } = string.Empty;

    /// <summary>
    /// Имя пользователя
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Номер телефона
    /// </summary>
    public string PhoneNumber { get; set; } = string.Empty;

    /// <summary>
    /// Статус заявки
    /// </summary>
    public RegistrationStatus Status { get; set; }

    /// <summary>
    /// Дата подачи (UTC)
    /// </summary>
    public DateTime CreateDate { get; set; }

    /// <summary>
    /// Комментарий администратора
    /// </summary>
    public string AdminComment { get; set; } = string.Empty;

    /// <summary>
    /// Сообщение заявителя
    /// </summary>
    public string UserMessage { get; set; } = string.Empty;

    /// <summary>
    /// ID администратора, рассмотревшего заявку
    /// </summary>
    public string ReviewedByUserId { get; set; } = string.Empty;

    /// <summary>
    /// Имя администратора, рассмотревшего заявку
    /// </summary>
    public string ReviewedByUsername { get; set; } = string.Empty;

    /// <summary>
    /// Дата рассмотрения (UTC), null если заявка не рассмотрена
    /// </summary>
    public DateTime? ReviewedDate { get; set; }

    /// <summary>
    /// ID пользователя, созданного при одобрении
    /// </summary>
    public string CreatedUserId { get; set; } = string.Empty;
}
