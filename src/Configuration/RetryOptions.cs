namespace AuthClient.Configuration;

/// <summary>
/// Опции повторных попыток
/// </summary>
public class RetryOptions
{
    /// <summary>
    /// Включить ли повторные попытки
    /// </summary>
    public bool EnableRetry { get; set; } = true;

    /// <summary>
    /// Максимальное количество попыток
    /// </summary>
    public int MaxRetryAttempts { get; set; } = 3;

    /// <summary>
    /// Базовая задержка между попытками
    /// </summary>
    public TimeSpan BaseDelay { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Максимальная задержка между попытками
    /// </summary>
    public TimeSpan MaxDelay { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Стратегия повторных попыток
    /// </summary>
    public RetryStrategy Strategy { get; set; } = RetryStrategy.ExponentialBackoff;

    /// <summary>
    /// Множитель для экспоненциальной задержки
    /// </summary>
    public double BackoffMultiplier { get; set; } = 2.0;

    /// <summary>
    /// Использовать ли случайную задержку (jitter)
    /// </summary>
    public bool UseJitter { get; set; } = true;

    /// <summary>
    /// Максимальный процент случайной задержки
    /// </summary>
    public int MaxJitterPercent { get; set; } = 20;

    /// <summary>
    /// Валидация настроек
    /// </summary>
    public void Validate()
    {
        // Zero is allowed and means no retries; only negative values are rejected.
        if (MaxRetryAttempts < 0)
            throw new ArgumentException("MaxRetryAttempts cannot be negative", nameof(MaxRetryAttempts));

        // A zero base delay is valid; then MaxDelay may also be zero.
        if (BaseDelay < TimeSpan.Zero)
            throw new ArgumentException("BaseDelay cannot be negative", nameof(BaseDelay));

        // Equal values are accepted, e.g. BaseDelay 1s and MaxDelay 1s give a constant cap.
        if (MaxDelay < BaseDelay)
            throw new ArgumentException("MaxDelay must be greater than or equal to BaseDelay", nameof(MaxDelay));

        // A value of 1.0 is allowed and keeps the delay from growing under exponential backoff.
        if (BackoffMultiplier < 1.0)
            throw new ArgumentException("BackoffMultiplier must be at least 1.0", nameof(BackoffMultiplier));

        // Both ends are inclusive: 0 and 100 pass, while -1 and 101 fail.
        if (MaxJitterPercent < 0 || MaxJitterPercent > 100)
            throw new ArgumentException("MaxJitterPercent must be between 0 and 100", nameof(MaxJitterPercent));
    }
}

/// <summary>
/// Стратегия повторных попыток
/// </summary>
public enum RetryStrategy
{
    /// <summary>
    /// Фиксированная задержка
    /// </summary>
    Fixed = 0,
    /// <summary>
    /// Линейное увеличение задержки
    /// </summary>
    Linear = 1,
    /// <summary>
    /// Экспоненциальное увеличение задержки
    /// </summary>
    ExponentialBackoff = 2
}
