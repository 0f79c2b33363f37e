namespace AuthClient.Models.Position;

/// <summary>
/// Информация о должности
/// </summary>
public class PositionInfo
{
    /// <summary>
    /// Идентификатор должности
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Название
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Наименование должности
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Код должности
    /// </summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Описание
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Код во внешней системе
    /// </summary>
    public string? ExternalCode { get; set; }

    /// <summary>
    /// Категория
    /// </summary>
    public string? Category { get; set; }

    /// <summary>
    /// Уровень
    /// </summary>
    public int Level { get; set; }

    /// <summary>
    /// Минимальный оклад
    /// </summary>
    public decimal? MinSalary { get; set; }

    /// <summary>
    /// Максимальный оклад
    /// </summary>
    public decimal? MaxSalary { get; set; }

    /// <summary>
    /// Требования
    /// </summary>
    public string? Requirements { get; set; }

    /// <summary>
    /// Обязанности
    /// </summary>
    public string? Responsibilities { get; set; }

    /// <summary>
    /// Дополнительная информация
    /// </summary>
    public string? AdditionalInfo { get; set; }

    /// <summary>
    /// Идентификатор отдела
    /// </summary>
    public string? DepartmentId { get; set; }

    /// <summary>
    /// Активна ли должность
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Дата создания
    /// </summary>
    public DateTime CreateDate { get; set; }

    /// <summary>
    /// Дата изменения
    /// </summary>
    public DateTime? ModifyDate { get; set; }
}
