namespace AuthClient.Models.Employee;

/// <summary>
/// Информация о сотруднике
/// </summary>
public class EmployeeInfo
{
    /// <summary>
    /// Идентификатор сотрудника
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Идентификатор физического лица
    /// </summary>
    public string PersonId { get; set; } = string.Empty;

    /// <summary>
    /// Идентификатор организации
    /// </summary>
    public string OrganizationId { get; set; } = string.Empty;

    /// <summary>
    /// Идентификатор отдела
    /// </summary>
    public string? DepartmentId { get; set; }

    /// <summary>
    /// Идентификатор должности
    /// </summary>
    public string? PositionId { get; set; }

    /// <summary>
    /// Дата приема на работу
    /// </summary>
    public DateTime? HireDate { get; set; }

    /// <summary>
    /// Дата увольнения
    /// </summary>
    public DateTime? TerminationDate { get; set; }

    /// <summary>
    /// Причина увольнения
    /// </summary>
    public string? TerminationReason { get; set; }

    /// <summary>
    /// Статус сотрудника
    /// </summary>
    public EmployeeStatus EmployeeStatus { get; set; }

    /// <summary>
    /// Табельный номер
    /// </summary>
    public string? EmployeeNumber { get; set; }

    /// <summary>
    /// Примечания
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Активна ли запись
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
