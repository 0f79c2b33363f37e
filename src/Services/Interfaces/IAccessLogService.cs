using AuthClient.Models.Responses;

namespace AuthClient.Services.Interfaces;

/// <summary>
/// Интерфейс для работы с журналом доступа клиентских приложений
/// </summary>
public interface IAccessLogService
{
    /// <summary>
    /// Получить список записей журнала доступа с пагинацией
    /// </summary>
    Task<AccessLogsResult> GetAccessLogsAsync(int page = 1, int pageSize = 50, DateTime? startDate = null, DateTime? endDate = null,
        bool? errorsOnly = null, string? serviceId = null, string? userId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Получить записи журнала доступа для конкретного пользователя
    /// </summary>
    Task<AccessLogsResult> GetAccessLogsByUserAsync(string userId, int page = 1, int pageSize = 50, DateTime? startDate = null,
        DateTime? endDate = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Получить записи журнала доступа для конкретного сервиса
    /// </summary>
    Task<AccessLogsResult> GetAccessLogsByServiceAsync(string serviceId, int page = 1, int pageSize = 50, DateTime? startDate = null,
        DateTime? endDate = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Получить статистику доступа за период
    /// </summary>
    Task<AccessStatisticsResult> GetAccessStatisticsAsync(DateTime? startDate = null, DateTime? endDate = null, string? serviceId = null,
        string? userId = null, bool includeHourly = false, bool includeDaily = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Получить топ пользователей по активности
    /// </summary>
    Task<TopUsersActivityResult> GetTopUsersByActivityAsync(DateTime? startDate = null, DateTime? endDate = null, int limit = 10,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Получить топ сервисов по использованию
    /// </summary>
    Task<TopServicesUsageResult> GetTopServicesByUsageAsync(DateTime? startDate = null, DateTime? endDate = null, int limit = 10,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Получить статистику ошибок
    /// </summary>
    Task<ErrorStatisticsResult> GetErrorStatisticsAsync(DateTime? startDate = null, DateTime? endDate = null, string? serviceId = null,
        int topLimit = 10, CancellationToken cancellationToken = default);

    /// <summary>
    /// Очистить старые записи журнала доступа
    /// </summary>
    Task<CleanupResult> CleanupOldLogsAsync(int daysToKeep = 90, bool dryRun = false, CancellationToken cancellationToken = default);
}
