using AuthClient.Models.Role;
using AuthClient.Models.Service;
using AuthClient.Models.ServiceToService;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат операции с сервисом
/// </summary>
public class ServiceResult : OperationResult
{
    /// <summary>
    /// Сервис (null при ошибке или если сервер не вернул данные)
    /// </summary>
    public ServiceInfo? Service { get; set; }
}

/// <summary>
/// Результат получения списка сервисов
/// </summary>
public class ServicesListResult : OperationResult
{
    /// <summary>
    /// Сервисы
    /// </summary>
    public List<ServiceInfo> Services { get; set; } = new();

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
/// Результат генерации учетных данных сервиса
/// </summary>
public class ServiceCredentialsResult : OperationResult
{
    /// <summary>
    /// Учетные данные (null при ошибке)
    /// </summary>
    public ServiceCredentials? Credentials { get; set; }
}

/// <summary>
/// Результат получения разрешений сервиса
/// </summary>
public class ServicePermissionsResult : OperationResult
{
    /// <summary>
    /// Разрешения сервиса
    /// </summary>
    public List<PermissionInfo> Permissions { get; set; } = new();
}

/// <summary>
/// Результат получения статистики использования сервиса
/// </summary>
public class ServiceUsageStatsResult : OperationResult
{
    /// <summary>
    /// Статистика (null при ошибке)
    /// </summary>
    public ServiceUsageStats? Stats { get; set; }
}

/// <summary>
/// Результат операции с S2S разрешением
/// </summary>
public class ServiceToServicePermissionResult : OperationResult
{
    /// <summary>
    /// S2S разрешение
    /// </summary>
    public ServiceToServicePermission? Permission { get; set; }
}

/// <summary>
/// Результат получения списка S2S разрешений
/// </summary>
public class ServiceToServicePermissionsListResult : OperationResult
{
    /// <summary>
    /// S2S разрешения
    /// </summary>
    public List<ServiceToServicePermission> Permissions { get; set; } = new();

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
