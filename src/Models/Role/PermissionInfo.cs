namespace AuthClient.Models.Role;

/// <summary>
/// Информация о разрешении
/// </summary>
public class PermissionInfo
{
    /// <summary>
    /// ID разрешения
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Код разрешения
    /// </summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Название разрешения
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Описание разрешения
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// ID сервиса, к которому относится разрешение
    /// </summary>
    public string ServiceId { get; set; } = string.Empty;

    /// <summary>
    /// Дата создания (UTC)
    /// </summary>
    public DateTime CreateDate { get; set; }
}
