using AuthClient.Models.Role;
using AuthClient.Models.ServiceAccess;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат получения пользователей, имеющих доступ к сервису
/// </summary>
public class ServiceAccessibleUsersResult : OperationResult
{
    /// <summary>
    /// Пользователи
    /// </summary>
    public List<ServiceAccessibleUser> Users { get; set; } = new();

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

    /// <summary>
    /// ID сервиса
    /// </summary>
    public string ServiceId { get; set; } = string.Empty;

    /// <summary>
    /// Название сервиса
    /// </summary>
    public string ServiceName { get; set; } = string.Empty;
}

/// <summary>
/// Результат проверки доступа пользователя к сервису
/// </summary>
public class UserServiceAccessCheckResult : OperationResult
{
    /// <summary>
    /// Есть ли у пользователя доступ
    /// </summary>
    public bool HasAccess { get; set; }

    /// <summary>
    /// Причина отказа в доступе
    /// </summary>
    public string? DenialReason { get; set; }

    /// <summary>
    /// ID пользователя
    /// </summary>
    public string UserId { get; set; } = string.Empty;

    /// <summary>
    /// Имя пользователя
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// ID сервиса
    /// </summary>
    public string ServiceId { get; set; } = string.Empty;

    /// <summary>
    /// Название сервиса
    /// </summary>
    public string ServiceName { get; set; } = string.Empty;

    /// <summary>
    /// ID организации
    /// </summary>
    public string OrganizationId { get; set; } = string.Empty;

    /// <summary>
    /// Название организации
    /// </summary>
    public string OrganizationName { get; set; } = string.Empty;

    /// <summary>
    /// Роли пользователя в сервисе
    /// </summary>
    public List<RoleInfo> Roles { get; set; } = new();

    /// <summary>
    /// Разрешения пользователя в сервисе
    /// </summary>
    public List<string> Permissions { get; set; } = new();
}
