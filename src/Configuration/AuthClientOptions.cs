namespace AuthClient.Configuration;

/// <summary>
/// Основные настройки AuthClient
/// </summary>
public class AuthClientOptions
{
    /// <summary>
    /// Адрес gRPC сервера аутентификации
    /// </summary>
    public string ServerUrl { get; set; } = null!;

    /// <summary>
    /// Идентификатор сервиса для аутентификации
    /// </summary>
    public string ServiceId { get; set; } = null!;

    /// <summary>
    /// Таймаут для операций аутентификации
    /// </summary>
    public TimeSpan OperationTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Использовать ли SSL/TLS для соединения с сервером
    /// </summary>
    public bool UseSsl { get; set; } = true;

    /// <summary>
    /// API ключ для служебной аутентификации
    /// </summary>
    public string? ApiKey { get; set; }

    /// <summary>
    /// Код сервиса для служебной аутентификации
    /// </summary>
    public string? ServiceCode { get; set; }

    /// <summary>
    /// API секрет для служебной аутентификации
    /// </summary>
    public string? ApiSecret { get; set; }

    /// <summary>
    /// Настройки хранения токенов
    /// </summary>
    public TokenStorageOptions TokenStorage { get; set; } = new();

    /// <summary>
    /// Настройки автоматического обновления токенов
    /// </summary>
    public TokenRefreshOptions TokenRefresh { get; set; } = new();

    /// <summary>
    /// Настройки повторных попыток для операций
    /// </summary>
    public RetryOptions Retry { get; set; } = new();

    /// <summary>
    /// Включить ли аутентификацию между сервисами
    /// </summary>
    public bool EnableServiceToServiceAuth { get; set; } = true;

    /// <summary>
    /// Время жизни кэша для локальных проверок разрешений
    /// </summary>
    public TimeSpan LocalCacheExpiry { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Максимальный размер локального кэша проверок разрешений
    /// </summary>
    public int MaxLocalCacheSize { get; set; } = 10000;

    /// <summary>
    /// Валидация настроек
    /// </summary>
    public void Validate()
    {
        // Checks stop at the first failure, so only one problem is reported per call.
        if (string.IsNullOrWhiteSpace(ServerUrl))
            throw new ArgumentException("ServerUrl is required", nameof(ServerUrl));

        if (string.IsNullOrWhiteSpace(ServiceId))
            throw new ArgumentException("ServiceId is required", nameof(ServiceId));

        // Zero counts as invalid; only a strictly positive timeout passes.
        if (OperationTimeout <= TimeSpan.Zero)
            throw new ArgumentException("OperationTimeout must be positive", nameof(OperationTimeout));

        // The null-conditional calls mean a null sub-options object is not checked at all, rather
        // than failing.
        TokenStorage?.Validate();
        TokenRefresh?.Validate();
        Retry?.Validate();
    }
}
