using AuthClient.Models.Role;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат операции с одним разрешением
/// </summary>
public class PermissionResult : OperationResult
{
    /// <summary>
    /// Разрешение (null при ошибке или если сервер не вернул разрешение)
    /// </summary>
    public PermissionInfo? Permission { get; set; }
}

/// <summary>
/// Результат получения списка разрешений
/// </summary>
public class PermissionsListResult : OperationResult
{
    /// <summary>
    /// Разрешения
    /// </summary>
    public List<PermissionInfo> Permissions { get; set; } = new();

    /// <summary>
    /// Общее количество разрешений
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
