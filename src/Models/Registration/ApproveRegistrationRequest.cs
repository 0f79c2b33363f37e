namespace AuthClient.Models.Registration;

/// <summary>
/// Одобрение заявки на регистрацию. Заполненные поля заменяют данные из заявки.
/// </summary>
public class ApproveRegistrationRequest
{
    /// <summary>
    /// ID заявки
    /// </summary>
    public string RequestId { get; set; } = string.Empty;

    /// <summary>
    /// Комментарий администратора
    /// </summary>
    public string? AdminComment { get; set; }

    /// <summary>
    /// Имя
    /// </summary>
    public string? FirstName { get; set; }

    /// <summary>
    /// Фамилия
    /// </summary>
    public string? LastName { get; set; }

    /// <summary>
    /// Номер телефона
    /// </summary>
    public string? PhoneNumber { get; set; }

    /// <summary>
    /// Email
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// Имя пользователя
    /// </summary>
    public string? Username { get; set; }
}
