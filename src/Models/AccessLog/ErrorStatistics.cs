namespace AuthClient.Models.AccessLog;

/// <summary>
/// Статистика ошибок
/// </summary>
public class ErrorStatistics
{
    /// <summary>
    /// Всего ошибок
    /// </summary>
    public int TotalErrors { get; set; }

    /// <summary>
    /// Ошибки по типам
    /// </summary>
    public List<ErrorTypeStats> ErrorTypes { get; set; } = new();

    /// <summary>
    /// Ошибки по сервисам
    /// </summary>
    public List<ServiceErrorStats> ServiceErrors { get; set; } = new();

    /// <summary>
    /// Ошибки по пользователям
    /// </summary>
    public List<UserErrorStats> UserErrors { get; set; } = new();
}

/// <summary>
/// Статистика по типу ошибки
/// </summary>
public class ErrorTypeStats
{
    /// <summary>
    /// Текст ошибки
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// Количество
    /// </summary>
    public int Count { get; set; }

    /// <summary>
    /// Доля среди всех ошибок, в процентах
    /// </summary>
    public double Percentage { get; set; }
}

/// <summary>
/// Статистика ошибок сервиса
/// </summary>
public class ServiceErrorStats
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
    /// Количество ошибок
    /// </summary>
    public int ErrorCount { get; set; }

    /// <summary>
    /// Доля ошибок среди запросов сервиса
    /// </summary>
    public double ErrorRate { get; set; }
}

/// <summary>
/// Статистика ошибок пользователя
/// </summary>
public class UserErrorStats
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
    /// Количество ошибок
    /// </summary>
    public int ErrorCount { get; set; }

    /// <summary>
    /// Доля ошибок среди запросов пользователя
    /// </summary>
    public double ErrorRate { get; set; }
}
