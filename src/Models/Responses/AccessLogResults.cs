using AuthClient.Models.AccessLog;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат получения записей журнала доступа
/// </summary>
public class AccessLogsResult : OperationResult
{
    /// <summary>
    /// Записи журнала
    /// </summary>
    public List<AccessLogEntry> Logs { get; set; } = new();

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
/// Результат получения статистики доступа
/// </summary>
public class AccessStatisticsResult : OperationResult
{
    /// <summary>
    /// Статистика (при успехе)
    /// </summary>
    public AccessStatistics? Statistics { get; set; }
}

/// <summary>
/// Результат получения топа пользователей по активности
/// </summary>
public class TopUsersActivityResult : OperationResult
{
    /// <summary>
    /// Пользователи
    /// </summary>
    public List<TopUserActivity> Users { get; set; } = new();
}

/// <summary>
/// Результат получения топа сервисов по использованию
/// </summary>
public class TopServicesUsageResult : OperationResult
{
    /// <summary>
    /// Сервисы
    /// </summary>
    public List<TopServiceUsage> Services { get; set; } = new();
}

/// <summary>
/// Результат получения статистики ошибок
/// </summary>
public class ErrorStatisticsResult : OperationResult
{
    /// <summary>
    /// Статистика ошибок (при успехе)
    /// </summary>
    public ErrorStatistics? Statistics { get; set; }
}
