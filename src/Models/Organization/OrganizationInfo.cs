namespace AuthClient.Models.Organization;

/// <summary>
/// Информация об организации
/// </summary>
public class OrganizationInfo
{
    /// <summary>
    /// ID организации
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Код организации
    /// </summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Название организации
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Описание организации
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// ID родительской организации (null для организации верхнего уровня)
    /// </summary>
    public string? ParentOrganizationId { get; set; }

    /// <summary>
    /// Активна ли организация
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Дата создания (UTC)
    /// </summary>
    public DateTime CreateDate { get; set; }
}
