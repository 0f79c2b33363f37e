using AuthClient.Models.Role;

namespace AuthClient.Models.ServiceAccess;

/// <summary>
/// Пользователь, имеющий доступ к сервису
/// </summary>
public class ServiceAccessibleUser
{
    /// <summary>
    /// ID пользователя
    /// </summary>
    public string UserId { get; set; } = string.Empty;

    /// <summary>
    /// Имя пользователя
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Email пользователя
    /// </summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// Роли пользователя в сервисе
    /// </summary>
    public List<RoleInfo> Roles { get; set; } = new();

    /// <summary>
    /// Название организации
    /// </summary>
    public string OrganizationName { get; set; } = string.Empty;
}
