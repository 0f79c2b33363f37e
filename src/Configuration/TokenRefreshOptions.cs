namespace AuthClient.Configuration;

/// <summary>
/// Опции автоматического обновления токенов
/// </summary>
public class TokenRefreshOptions
{
    /// <summary>
    /// Включить ли автоматическое обновление токенов
    /// </summary>
    public bool EnableAutoRefresh { get; set; } = true;

    /// <summary>
    /// Интервал проверки необходимости обновления токенов
    /// </summary>
    public TimeSpan RefreshCheckInterval { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Время до истечения токена, за которое нужно обновить его
    /// </summary>
    public TimeSpan RefreshBeforeExpiration { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Максимальное количество попыток обновления токена
    /// </summary>
    public int MaxRefreshAttempts { get; set; } = 3;

    /// <summary>
    /// Задержка между попытками обновления токена
    /// </summary>
    public TimeSpan RefreshRetryDelay { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Обновлять ли токены при первом запросе после получения
    /// </summary>
    public bool RefreshOnFirstUse { get; set; } = true;

    /// <summary>
    /// Валидация настроек
    /// </summary>
    public void Validate()
    {
        // The interval must be strictly positive. A zero interval is rejected.
        if (RefreshCheckInterval <= TimeSpan.Zero)
            throw new ArgumentException("RefreshCheckInterval must be positive", nameof(RefreshCheckInterval));

        // Zero is allowed and means refresh is not triggered ahead of expiry.
        if (RefreshBeforeExpiration < TimeSpan.Zero)
            throw new ArgumentException("RefreshBeforeExpiration cannot be negative", nameof(RefreshBeforeExpiration));

        // At least one attempt is required, unlike RetryOptions where zero attempts is valid.
        if (MaxRefreshAttempts < 1)
            throw new ArgumentException("MaxRefreshAttempts must be at least 1", nameof(MaxRefreshAttempts));

        if (RefreshRetryDelay < TimeSpan.Zero)
            throw new ArgumentException("RefreshRetryDelay cannot be negative", nameof(RefreshRetryDelay));
    }
}
