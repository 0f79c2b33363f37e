using AuthClient.Models.Employee;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат операции с сотрудником
/// </summary>
public class EmployeeResult : OperationResult
{
    /// <summary>
    /// Сотрудник (null при ошибке или если сервер его не вернул)
    /// </summary>
    public EmployeeInfo? Employee { get; set; }
}

/// <summary>
/// Результат получения списка сотрудников
/// </summary>
public class EmployeesListResult : OperationResult
{
    /// <summary>
    /// Сотрудники
    /// </summary>
    public List<EmployeeInfo> Employees { get; set; } = new();

    /// <summary>
    /// Общее количество
    /// </summary>
    public int TotalCount { get; set; }
}
