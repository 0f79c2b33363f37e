using AuthClient.Models.Auth;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат получения действующих токенов
/// </summary>
public class ActiveTokensResult : OperationResult
{
    /// <summary>
    /// Токены текущей страницы
    /// </summary>
    public List<TokenInfo> Tokens { get; set; } = new();

    /// <summary>
    /// Общее количество токенов на сервере
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// Создает успешный результат
    /// </summary>
    public static ActiveTokensResult CreateSuccess(List<TokenInfo> tokens, int totalCount, string message)
    {
        return new ActiveTokensResult { Success = true, Message = message, Tokens = tokens, TotalCount = totalCount };
    }

    /// <summary>
    /// Создает результат с ошибкой
    /// </summary>
    public static new ActiveTokensResult CreateError(string message, string? errorCode = null, string? errorDetails = null)
    {
        return new ActiveTokensResult { Success = false, Message = message, ErrorCode = errorCode, ErrorDetails = errorDetails };
    }
}

/// <summary>
/// Результат массового отзыва токенов
/// </summary>
public class BulkRevokeResult : OperationResult
{
    /// <summary>
    /// Количество отозванных токенов
    /// </summary>
    public int RevokedCount { get; set; }

    /// <summary>
    /// Создает успешный результат
    /// </summary>
    public static BulkRevokeResult CreateSuccess(int revokedCount, string message)
    {
        return new BulkRevokeResult { Success = true, Message = message, RevokedCount = revokedCount };
    }

    /// <summary>
    /// Создает результат с ошибкой
    /// </summary>
    public static new BulkRevokeResult CreateError(string message, string? errorCode = null, string? errorDetails = null)
    {
        return new BulkRevokeResult { Success = false, Message = message, ErrorCode = errorCode, ErrorDetails = errorDetails };
    }
}

/// <summary>
/// Результат очистки устаревших записей (токенов, логов)
/// </summary>
public class CleanupResult : OperationResult
{
    /// <summary>
    /// Количество удаленных записей (при пробном запуске — сколько было бы удалено)
    /// </summary>
    public int DeletedCount { get; set; }

    /// <summary>
    /// Был ли запуск пробным (без удаления)
    /// </summary>
    public bool DryRun { get; set; }

    /// <summary>
    /// Создает успешный результат
    /// </summary>
    public static CleanupResult CreateSuccess(int deletedCount, bool dryRun)
    {
        return new CleanupResult
        {
            Success = true,
            Message = dryRun ? $"Would delete {deletedCount} records" : $"Deleted {deletedCount} records",
            DeletedCount = deletedCount,
            DryRun = dryRun
        };
    }

    /// <summary>
    /// Создает результат с ошибкой
    /// </summary>
    public static new CleanupResult CreateError(string message, string? errorCode = null, string? errorDetails = null)
    {
        return new CleanupResult { Success = false, Message = message, ErrorCode = errorCode, ErrorDetails = errorDetails };
    }
}

/// <summary>
/// Результат получения статистики токенов
/// </summary>
public class TokenStatisticsResult : OperationResult
{
    /// <summary>
    /// Статистика (null при ошибке)
    /// </summary>
    public TokenStatistics? Statistics { get; set; }

    /// <summary>
    /// Создает успешный результат
    /// </summary>
    public static TokenStatisticsResult CreateSuccess(TokenStatistics statistics, string message)
    {
        return new TokenStatisticsResult { Success = true, Message = message, Statistics = statistics };
    }

    /// <summary>
    /// Создает результат с ошибкой
    /// </summary>
    public static new TokenStatisticsResult CreateError(string message, string? errorCode = null, string? errorDetails = null)
    {
        return new TokenStatisticsResult { Success = false, Message = message, ErrorCode = errorCode, ErrorDetails = errorDetails };
    }
}
