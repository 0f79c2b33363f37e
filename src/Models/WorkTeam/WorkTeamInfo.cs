namespace AuthClient.Models.WorkTeam;

/// <summary>
/// Информация о рабочей команде
/// </summary>
public class WorkTeamInfo
{
    /// <summary>
    /// Идентификатор рабочей команды
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Название
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Описание
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Код команды (уникален в организации)
    /// </summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Код во внешней системе
    /// </summary>
    public string? ExternalCode { get; set; }

    /// <summary>
    /// Идентификатор организации
    /// </summary>
    public string OrganizationId { get; set; } = string.Empty;

    /// <summary>
    /// Название организации
    /// </summary>
    public string OrganizationName { get; set; } = string.Empty;

    /// <summary>
    /// Идентификатор родительской команды
    /// </summary>
    public string? ParentWorkTeamId { get; set; }

    /// <summary>
    /// Название родительской команды
    /// </summary>
    public string? ParentWorkTeamName { get; set; }

    /// <summary>
    /// Порядок отображения
    /// </summary>
    public int DisplayOrder { get; set; }

    /// <summary>
    /// Дата начала работы команды
    /// </summary>
    public DateTime? StartDate { get; set; }

    /// <summary>
    /// Дата окончания работы команды
    /// </summary>
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Количество сотрудников
    /// </summary>
    public int EmployeeCount { get; set; }

    /// <summary>
    /// Количество дочерних команд
    /// </summary>
    public int ChildWorkTeamsCount { get; set; }

    /// <summary>
    /// Является ли дочерней командой
    /// </summary>
    public bool IsChildWorkTeam { get; set; }

    /// <summary>
    /// Находится ли команда в активной фазе (между датами начала и окончания)
    /// </summary>
    public bool IsInActivePhase { get; set; }

    /// <summary>
    /// Завершена ли команда (дата окончания прошла)
    /// </summary>
    public bool IsCompleted { get; set; }

    /// <summary>
    /// Активна ли команда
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
