namespace AuthClient.Models.Role;

/// <summary>
/// Информация о роли
/// </summary>
public class RoleInfo
{
    /// <summary>
    /// ID роли
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Название роли
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Описание роли
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// ID сервиса, к которому относится роль (пусто для системных и организационных ролей)
    /// </summary>
    public string ServiceId { get; set; } = string.Empty;

    /// <summary>
    /// Является ли роль системной
    /// </summary>
    public bool IsSystem { get; set; }

    /// <summary>
    /// Активна ли роль
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Дата создания (UTC)
    /// </summary>
    public DateTime CreateDate { get; set; }
}
