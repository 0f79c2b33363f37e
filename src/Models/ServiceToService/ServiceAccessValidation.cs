namespace AuthClient.Models.ServiceToService;

/// <summary>
/// Результат проверки одного разрешения при межсервисном доступе
/// </summary>
public class ServiceAccessValidation
{
    /// <summary>
    /// Код разрешения
    /// </summary>
    public string PermissionCode { get; set; } = string.Empty;

    /// <summary>
    /// Есть ли доступ
    /// </summary>
    public bool HasAccess { get; set; }

    /// <summary>
    /// Причина отказа (null, если доступ есть)
    /// </summary>
    public string? DenialReason { get; set; }
}
