using AuthClient.Models.Department;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат операции с отделом
/// </summary>
public class DepartmentResult : OperationResult
{
    /// <summary>
    /// Отдел (может быть null)
    /// </summary>
    public DepartmentInfo? Department { get; set; }
}

/// <summary>
/// Результат получения списка отделов
/// </summary>
public class DepartmentsListResult : OperationResult
{
    /// <summary>
    /// Отделы
    /// </summary>
    public List<DepartmentInfo> Departments { get; set; } = new();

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
/// Результат получения сотрудников отдела
/// </summary>
public class DepartmentUsersResult : OperationResult
{
    /// <summary>
    /// Сотрудники
    /// </summary>
    public List<DepartmentUser> Users { get; set; } = new();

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
