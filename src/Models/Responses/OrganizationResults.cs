using AuthClient.Models.Organization;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат операции с организацией
/// </summary>
public class OrganizationResult : OperationResult
{
    /// <summary>
    /// Организация (может быть null)
    /// </summary>
    public OrganizationInfo? Organization { get; set; }
}

/// <summary>
/// Результат получения списка организаций
/// </summary>
public class OrganizationsListResult : OperationResult
{
    /// <summary>
    /// Организации
    /// </summary>
    public List<OrganizationInfo> Organizations { get; set; } = new();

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
/// Результат получения пользователей организации
/// </summary>
public class OrganizationUsersResult : OperationResult
{
    /// <summary>
    /// Пользователи
    /// </summary>
    public List<AuthClient.Models.Auth.UserInfo> Users { get; set; } = new();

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
