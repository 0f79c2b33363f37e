namespace AuthClient.Models.Organization;

/// <summary>
/// Назначение пользователя (должность или роль в организации, подразделении или сервисе)
/// </summary>
public class UserAssignment
{
    /// <summary>
    /// ID назначения
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// ID пользователя
    /// </summary>
    public string UserId { get; set; } = string.Empty;

    /// <summary>
    /// ID организации
    /// </summary>
    public string OrganizationId { get; set; } = string.Empty;

    /// <summary>
    /// ID подразделения (null, если не задано)
    /// </summary>
    public string? DepartmentId { get; set; }

    /// <summary>
    /// ID роли
    /// </summary>
    public string RoleId { get; set; } = string.Empty;

    /// <summary>
    /// ID сервиса (null, если не задано)
    /// </summary>
    public string? ServiceId { get; set; }

    /// <summary>
    /// Тип назначения
    /// </summary>
    public UserAssignmentType AssignmentType { get; set; }

    /// <summary>
    /// Название позиции
    /// </summary>
    public string PositionTitle { get; set; } = string.Empty;

    /// <summary>
    /// Основное ли назначение
    /// </summary>
    public bool IsPrimary { get; set; }

    /// <summary>
    /// Дата начала действия (UTC)
    /// </summary>
    public DateTime? StartDate { get; set; }

    /// <summary>
    /// Дата окончания действия (UTC)
    /// </summary>
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Примечания
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Права доступа
    /// </summary>
    public string? AccessRights { get; set; }

    /// <summary>
    /// Дополнительные данные
    /// </summary>
    public string? AdditionalData { get; set; }

    /// <summary>
    /// Активно ли назначение
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Архивировано ли назначение
    /// </summary>
    public bool IsArchived { get; set; }

    /// <summary>
    /// Причина архивирования
    /// </summary>
    public string? ArchiveReason { get; set; }

    /// <summary>
    /// Дата создания (UTC)
    /// </summary>
    public DateTime CreateDate { get; set; }
}
