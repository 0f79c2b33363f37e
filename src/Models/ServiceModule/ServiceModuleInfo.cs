namespace AuthClient.Models.ServiceModule;

/// <summary>
/// Информация о модуле сервиса
/// </summary>
public class ServiceModuleInfo
{
    /// <summary>
    /// ID модуля
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Код модуля
    /// </summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Название модуля
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Описание модуля
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// ID сервиса, которому принадлежит модуль
    /// </summary>
    public string ServiceId { get; set; } = string.Empty;

    /// <summary>
    /// Версия модуля
    /// </summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// Путь модуля
    /// </summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// Конфигурация модуля
    /// </summary>
    public string Configuration { get; set; } = string.Empty;

    /// <summary>
    /// Порядок отображения (LoadOrder на сервере)
    /// </summary>
    public int DefaultDisplayOrder { get; set; }

    /// <summary>
    /// Дополнительная информация
    /// </summary>
    public string AdditionalInfo { get; set; } = string.Empty;

    /// <summary>
    /// URL модуля
    /// </summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// Включен ли модуль
    /// </summary>
    public bool IsEnabled { get; set; }
}
