namespace AuthClient.Models.Auth;

/// <summary>
/// Доступ пользователя к сервису
/// </summary>
public class UserServiceAccess
{
    /// <summary>
    /// ID сервиса
    /// </summary>
    public string ServiceId { get; set; } = string.Empty;

    /// <summary>
    /// Название сервиса
    /// </summary>
    public string ServiceName { get; set; } = string.Empty;

    /// <summary>
    /// Код сервиса
    /// </summary>
    public string ServiceCode { get; set; } = string.Empty;

    /// <summary>
    /// ID организации
    /// </summary>
    public string OrganizationId { get; set; } = string.Empty;

    /// <summary>
    /// Название организации
    /// </summary>
    public string OrganizationName { get; set; } = string.Empty;

    /// <summary>
    /// Организации, в которых у пользователя есть доступ
    /// </summary>
    public List<string> Organizations { get; set; } = new();

    /// <summary>
    /// Роли пользователя в сервисе
    /// </summary>
    public List<string> Roles { get; set; } = new();

    /// <summary>
    /// Разрешения пользователя в сервисе
    /// </summary>
    public List<string> Permissions { get; set; } = new();

    /// <summary>
    /// Является ли организация основной для пользователя
    /// </summary>
    public bool IsPrimaryOrganization { get; set; }
}
