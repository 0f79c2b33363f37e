namespace AuthClient.Models.Counterparty;

/// <summary>
/// Контактное лицо контрагента
/// </summary>
public class CounterpartyContact
{
    /// <summary>
    /// Идентификатор контакта
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Идентификатор контрагента
    /// </summary>
    public string CounterpartyId { get; set; } = string.Empty;

    /// <summary>
    /// Тип контакта (числовой код)
    /// </summary>
    public int Type { get; set; }

    /// <summary>
    /// Идентификатор организации
    /// </summary>
    public string OrganizationId { get; set; } = string.Empty;

    /// <summary>
    /// Имя контакта
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Идентификатор подразделения
    /// </summary>
    public string? DepartmentId { get; set; }

    /// <summary>
    /// Идентификатор контакта сотрудника
    /// </summary>
    public string? EmployeeContactId { get; set; }

    /// <summary>
    /// Идентификатор персоны (после миграции)
    /// </summary>
    public string? PersonId { get; set; }

    /// <summary>
    /// Должность
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Адрес
    /// </summary>
    public string? Address { get; set; }

    /// <summary>
    /// Основной ли контакт
    /// </summary>
    public bool IsPrimary { get; set; }

    /// <summary>
    /// Зона ответственности
    /// </summary>
    public string? Responsibility { get; set; }

    /// <summary>
    /// Языки
    /// </summary>
    public string? Languages { get; set; }

    /// <summary>
    /// Часовой пояс
    /// </summary>
    public string? TimeZone { get; set; }

    /// <summary>
    /// Дополнительная информация
    /// </summary>
    public string? AdditionalInfo { get; set; }

    /// <summary>
    /// Заметки
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Дата последнего контакта
    /// </summary>
    public DateTime? LastContactDate { get; set; }

    /// <summary>
    /// Порядок отображения
    /// </summary>
    public int DisplayOrder { get; set; }

    /// <summary>
    /// Отмечен ли контакт как неактуальный
    /// </summary>
    public bool IsMarkedAsOutdated { get; set; }

    /// <summary>
    /// Причина неактуальности
    /// </summary>
    public string? OutdatedReason { get; set; }

    /// <summary>
    /// Идентификатор организации, отметившей контакт как неактуальный
    /// </summary>
    public string? MarkedByOrganizationId { get; set; }
}
