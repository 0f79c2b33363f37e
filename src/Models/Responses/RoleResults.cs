using AuthClient.Models.Role;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат операции с одной ролью
/// </summary>
public class RoleResult : OperationResult
{
    /// <summary>
    /// Роль (null при ошибке или если сервер не вернул роль)
    /// </summary>
    public RoleInfo? Role { get; set; }
}

/// <summary>
/// Результат получения списка ролей
/// </summary>
public class RolesListResult : OperationResult
{
    /// <summary>
    /// Роли текущей страницы
    /// </summary>
    public List<RoleInfo> Roles { get; set; } = new();

    /// <summary>
    /// Общее количество ролей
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
/// Результат получения ролей пользователя
/// </summary>
public class UserRolesResult : OperationResult
{
    /// <summary>
    /// Роли пользователя (при ошибке не заполняется)
    /// </summary>
    public List<RoleInfo> Roles { get; set; } = new();
}
