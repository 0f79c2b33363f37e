using AuthClient.Models.WorkTeam;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат операции с рабочей командой
/// </summary>
public class WorkTeamResult : OperationResult
{
    /// <summary>
    /// Рабочая команда (null при ошибке или если сервер её не вернул)
    /// </summary>
    public WorkTeamInfo? WorkTeam { get; set; }
}

/// <summary>
/// Результат получения списка рабочих команд
/// </summary>
public class WorkTeamsListResult : OperationResult
{
    /// <summary>
    /// Рабочие команды
    /// </summary>
    public List<WorkTeamInfo> WorkTeams { get; set; } = new();

    /// <summary>
    /// Общее количество
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// Номер страницы
    /// </summary>
    public int Page { get; set; }

    /// <summary>
    /// Размер страницы
    /// </summary>
    public int PageSize { get; set; }
}

/// <summary>
/// Результат получения иерархии рабочей команды
/// </summary>
public class WorkTeamHierarchyResult : OperationResult
{
    /// <summary>
    /// Корневая рабочая команда
    /// </summary>
    public WorkTeamInfo? WorkTeam { get; set; }

    /// <summary>
    /// Дочерние рабочие команды
    /// </summary>
    public List<WorkTeamInfo> ChildWorkTeams { get; set; } = new();
}
