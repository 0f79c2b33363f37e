namespace AuthClient.Models.Service;

/// <summary>
/// Статистика использования сервиса
/// </summary>
public class ServiceUsageStats
{
    /// <summary>
    /// Всего запросов
    /// </summary>
    public long TotalRequests { get; set; }

    /// <summary>
    /// Успешных запросов
    /// </summary>
    public long SuccessfulRequests { get; set; }

    /// <summary>
    /// Неудачных запросов
    /// </summary>
    public long FailedRequests { get; set; }

    /// <summary>
    /// Использование по пользователям
    /// </summary>
    public List<ServiceUsageByUser> UsageByUser { get; set; } = new();

    /// <summary>
    /// Использование по вызывающим сервисам
    /// </summary>
    public List<ServiceUsageByCaller> UsageByCaller { get; set; } = new();
}

/// <summary>
/// Использование сервиса одним пользователем
/// </summary>
public class ServiceUsageByUser
{
    /// <summary>
    /// ID пользователя
    /// </summary>
    public string UserId { get; set; } = string.Empty;

    /// <summary>
    /// Имя пользователя
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Количество запросов
    /// </summary>
    public long RequestCount { get; set; }
}

/// <summary>
/// Использование сервиса другим (вызывающим) сервисом
/// </summary>
public class ServiceUsageByCaller
{
    /// <summary>
    /// ID вызывающего сервиса
    /// </summary>
    public string ServiceId { get; set; } = string.Empty;

    /// <summary>
    /// Название вызывающего сервиса
    /// </summary>
    public string ServiceName { get; set; } = string.Empty;

    /// <summary>
    /// Количество запросов
    /// </summary>
    public long RequestCount { get; set; }
}
