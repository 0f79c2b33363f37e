namespace AuthClient.Models.Person;

/// <summary>
/// Информация о физическом лице
/// </summary>
public class PersonInfo
{
    /// <summary>
    /// Идентификатор физического лица
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Имя
    /// </summary>
    public string FirstName { get; set; } = string.Empty;

    /// <summary>
    /// Фамилия
    /// </summary>
    public string LastName { get; set; } = string.Empty;

    /// <summary>
    /// Отчество
    /// </summary>
    public string? MiddleName { get; set; }

    /// <summary>
    /// Дата рождения
    /// </summary>
    public DateTime? BirthDate { get; set; }

    /// <summary>
    /// Пол
    /// </summary>
    public Gender Gender { get; set; }

    /// <summary>
    /// Email
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// Телефон
    /// </summary>
    public string? Phone { get; set; }

    /// <summary>
    /// Идентификатор связанного пользователя (IdentityUser)
    /// </summary>
    public string? UserId { get; set; }

    /// <summary>
    /// Тип сущности
    /// </summary>
    public PersonType PersonType { get; set; }

    /// <summary>
    /// Примечания
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Активно ли физическое лицо
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Дата создания
    /// </summary>
    public DateTime CreateDate { get; set; }

    /// <summary>
    /// Дата изменения
    /// </summary>
    public DateTime? ModifyDate { get; set; }
}
