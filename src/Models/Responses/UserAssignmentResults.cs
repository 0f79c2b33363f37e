using AuthClient.Models.Organization;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат операции с назначением пользователя
/// </summary>
public class UserAssignmentResult : OperationResult
{
    /// <summary>
    /// Назначение (может быть null)
    /// </summary>
    public UserAssignment? Assignment { get; set; }
}

/// <summary>
/// Результат получения списка назначений
/// </summary>
public class UserAssignmentsListResult : OperationResult
{
    /// <summary>
    /// Назначения
    /// </summary>
    public List<UserAssignment> Assignments { get; set; } = new();

    /// <summary>
    /// Общее количество
    /// </summary>
    public int TotalCount { get; set; }
}
