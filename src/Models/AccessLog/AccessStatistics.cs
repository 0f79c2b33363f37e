namespace AuthClient.Models.AccessLog;

/// <summary>
/// Статистика доступа за период
/// </summary>
public class AccessStatistics
{
    /// <summary>
    /// Всего запросов
    /// </summary>
    public int TotalRequests { get; set; }

    /// <summary>
    /// Успешных запросов
    /// </summary>
    public int SuccessfulRequests { get; set; }

    /// <summary>
    /// Неудачных запросов
    /// </summary>
    public int FailedRequests { get; set; }

    /// <summary>
    /// Уникальных пользователей
    /// </summary>
    public int UniqueUsers { get; set; }

    /// <summary>
    /// Уникальных сервисов
    /// </summary>
    public int UniqueServices { get; set; }

    /// <summary>
    /// Доля успешных запросов (как прислал сервер)
    /// </summary>
    public double SuccessRate { get; set; }

    /// <summary>
    /// Статистика по часам
    /// </summary>
    public List<HourlyStats> HourlyStats { get; set; } = new();

    /// <summary>
    /// Статистика по дням
    /// </summary>
    public List<DailyStats> DailyStats { get; set; } = new();
}

/// <summary>
/// Статистика за час суток
/// </summary>
public class HourlyStats
{
    /// <summary>
    /// Час (0-23)
    /// </summary>
    public int Hour { get; set; }

    /// <summary>
    /// Количество запросов
    /// </summary>
    public int RequestCount { get; set; }

    /// <summary>
    /// Количество ошибок
    /// </summary>
    public int ErrorCount { get; set; }
}

/// <summary>
/// Статистика за день
/// </summary>
public class DailyStats
{
    /// <summary>
    /// Дата (yyyy-MM-dd)
    /// </summary>
    public string Date { get; set; } = string.Empty;

    /// <summary>
    /// Количество запросов
    /// </summary>
    public int RequestCount { get; set; }

    /// <summary>
    /// Количество ошибок
    /// </summary>
    public int ErrorCount { get; set; }

    /// <summary>
    /// Уникальных пользователей
    /// </summary>
    public int UniqueUsers { get; set; }
}
