using AuthClient.Models.ServiceModule;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат операции с модулем сервиса
/// </summary>
public class ServiceModuleResult : OperationResult
{
    /// <summary>
    /// Модуль (при успехе всегда задан)
    /// </summary>
    public ServiceModuleInfo? Module { get; set; }
}

/// <summary>
/// Результат получения списка модулей
/// </summary>
public class ServiceModulesListResult : OperationResult
{
    /// <summary>
    /// Модули
    /// </summary>
    public List<ServiceModuleInfo> Modules { get; set; } = new();

    /// <summary>
    /// Общее количество
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// Номер страницы
    /// </summary>
    public int Page { get; set; }

    /// <summary>
    /// Размер страницы
    /// </summary>
    public int PageSize { get; set; }
}

/// <summary>
/// Результат операции со связью модуль-сервис
/// </summary>
public class ServiceModuleLinkResult : OperationResult
{
    /// <summary>
    /// Связь (при успехе всегда задана)
    /// </summary>
    public ServiceModuleLink? Link { get; set; }
}

/// <summary>
/// Результат получения списка связей модуль-сервис
/// </summary>
public class ServiceModuleLinksListResult : OperationResult
{
    /// <summary>
    /// Связи
    /// </summary>
    public List<ServiceModuleLink> Links { get; set; } = new();

    /// <summary>
    /// Общее количество
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// Номер страницы
    /// </summary>
    public int Page { get; set; }

    /// <summary>
    /// Размер страницы
    /// </summary>
    public int PageSize { get; set; }
}
