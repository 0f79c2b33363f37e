namespace AuthClient.Models.ServiceModule;

/// <summary>
/// Связь модуля с сервисом
/// </summary>
public class ServiceModuleLink
{
    /// <summary>
    /// ID связи
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// ID модуля
    /// </summary>
    public string SourceModuleId { get; set; } = string.Empty;

    /// <summary>
    /// ID сервиса, к которому привязан модуль
    /// </summary>
    public string TargetModuleId { get; set; } = string.Empty;

    /// <summary>
    /// Тип связи
    /// </summary>
    public string LinkType { get; set; } = string.Empty;

    /// <summary>
    /// Описание связи
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Параметры (конфигурация) связи
    /// </summary>
    public string Parameters { get; set; } = string.Empty;

    /// <summary>
    /// Включена ли связь
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Порядок отображения модуля в сервисе
    /// </summary>
    public int DisplayOrder { get; set; }

    /// <summary>
    /// Собственное название модуля в сервисе
    /// </summary>
    public string CustomName { get; set; } = string.Empty;

    /// <summary>
    /// Ограничения связи
    /// </summary>
    public string Constraints { get; set; } = string.Empty;

    /// <summary>
    /// Требуется ли дополнительное разрешение
    /// </summary>
    public bool RequiresExtraPermission { get; set; }

    /// <summary>
    /// Дата начала действия (null - без ограничения)
    /// </summary>
    public DateTime? StartDate { get; set; }

    /// <summary>
    /// Дата окончания действия (null - без ограничения)
    /// </summary>
    public DateTime? EndDate { get; set; }
}
