namespace AuthClient.Models.Department;

/// <summary>
/// Информация об отделе
/// </summary>
public class DepartmentInfo
{
    /// <summary>
    /// ID отдела
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// ID организации
    /// </summary>
    public string OrganizationId { get; set; } = string.Empty;

    /// <summary>
    /// Код отдела
    /// </summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Название отдела
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Описание отдела
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// ID родительского отдела (null для корневого отдела)
    /// </summary>
    public string? ParentDepartmentId { get; set; }

    /// <summary>
    /// Порядок отображения
    /// </summary>
    public int DisplayOrder { get; set; }

    /// <summary>
    /// ID контрагента (null, если не задан)
    /// </summary>
    public string? CounterpartyId { get; set; }

    /// <summary>
    /// Публичный ли отдел
    /// </summary>
    public bool IsPublic { get; set; }

    /// <summary>
    /// Внешний код
    /// </summary>
    public string? ExternalCode { get; set; }

    /// <summary>
    /// Email отдела
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// Телефон отдела
    /// </summary>
    public string? Phone { get; set; }

    /// <summary>
    /// Адрес отдела
    /// </summary>
    public string? Address { get; set; }

    /// <summary>
    /// Активен ли отдел
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Дата создания (UTC)
    /// </summary>
    public DateTime CreateDate { get; set; }
}
