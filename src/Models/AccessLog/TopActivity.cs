namespace AuthClient.Models.AccessLog;

/// <summary>
/// Активность пользователя (для топа)
/// </summary>
public class TopUserActivity
{
    /// <summary>
    /// Идентификатор пользователя
    /// </summary>
    public string UserId { get; set; } = string.Empty;

    /// <summary>
    /// Имя пользователя
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Количество запросов
    /// </summary>
    public int RequestCount { get; set; }

    /// <summary>
    /// Количество ошибок
    /// </summary>
    public int ErrorCount { get; set; }

    /// <summary>
    /// Время последней активности
    /// </summary>
    public DateTime LastActivity { get; set; }

    /// <summary>
    /// Доля успешных запросов
    /// </summary>
    public double SuccessRate { get; set; }
}

/// <summary>
/// Использование сервиса (для топа)
/// </summary>
public class TopServiceUsage
{
    /// <summary>
    /// Идентификатор сервиса
    /// </summary>
    public string ServiceId { get; set; } = string.Empty;

    /// <summary>
    /// Название сервиса
    /// </summary>
    public string ServiceName { get; set; } = string.Empty;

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

    /// <summary>
    /// Доля успешных запросов
    /// </summary>
    public double SuccessRate { get; set; }
}
