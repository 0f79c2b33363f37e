using AuthClient.Models.Position;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат операции с должностью
/// </summary>
public class PositionResult : OperationResult
{
    /// <summary>
    /// Должность (null при ошибке или если сервер её не вернул)
    /// </summary>
    public PositionInfo? Position { get; set; }
}

/// <summary>
/// Результат получения списка должностей
/// </summary>
public class PositionsListResult : OperationResult
{
    /// <summary>
    /// Должности
    /// </summary>
    public List<PositionInfo> Positions { get; set; } = new();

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
/// Результат получения количества сотрудников на должности
/// </summary>
public class EmployeeCountResult : OperationResult
{
    /// <summary>
    /// Количество сотрудников
    /// </summary>
    public int EmployeeCount { get; set; }
}
