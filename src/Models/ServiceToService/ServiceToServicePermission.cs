namespace AuthClient.Models.ServiceToService;

/// <summary>
/// Межсервисное (S2S) разрешение: право сервиса-источника на разрешение целевого сервиса
/// </summary>
public class ServiceToServicePermission
{
    /// <summary>
    /// ID выданного разрешения
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// ID сервиса-источника
    /// </summary>
    public string SourceServiceId { get; set; } = string.Empty;

    /// <summary>
    /// ID целевого сервиса
    /// </summary>
    public string TargetServiceId { get; set; } = string.Empty;

    /// <summary>
    /// Код разрешения
    /// </summary>
    public string PermissionCode { get; set; } = string.Empty;

    /// <summary>
    /// Описание разрешения
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Дата истечения (null - бессрочно)
    /// </summary>
    public DateTime? ExpirationDate { get; set; }

    /// <summary>
    /// Активно ли разрешение
    /// </summary>
    public bool IsActive { get; set; }
}
