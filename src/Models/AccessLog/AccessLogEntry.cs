namespace AuthClient.Models.AccessLog;

/// <summary>
/// Запись журнала доступа
/// </summary>
public class AccessLogEntry
{
    /// <summary>
    /// Идентификатор записи
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Идентификатор пользователя
    /// </summary>
    public string? UserId { get; set; }

    /// <summary>
    /// Имя пользователя
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// Идентификатор сервиса
    /// </summary>
    public string? ServiceId { get; set; }

    /// <summary>
    /// Название сервиса
    /// </summary>
    public string? ServiceName { get; set; }

    /// <summary>
    /// Вызванный метод
    /// </summary>
    public string? Method { get; set; }

    /// <summary>
    /// IP-адрес клиента
    /// </summary>
    public string? IpAddress { get; set; }

    /// <summary>
    /// Успешен ли запрос
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Сообщение об ошибке
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Время запроса (UTC)
    /// </summary>
    public DateTime Timestamp { get; set; }
}
