using AuthClient.Configuration;
using Grpc.Core;
using Microsoft.Extensions.Logging;

namespace AuthClient.Helpers;

/// <summary>
/// Хелпер для выполнения операций с повторными попытками (retry logic).
/// Поддерживает различные стратегии retry, jitter для предотвращения thundering herd,
/// и интеграцию с логгером.
/// </summary>
public static class RetryHelper
{
    /// <summary>
    /// This shared instance is used only for jitter; Random.Shared is safe to use from several
    /// threads at once.
    /// </summary>
    private static readonly Random Random = System.Random.Shared;

    /// <summary>
    /// Выполняет асинхронную операцию с retry логикой.
    /// </summary>
    /// <typeparam name="T">Тип возвращаемого значения</typeparam>
    /// <param name="operation">Асинхронная операция для выполнения</param>
    /// <param name="options">Параметры retry</param>
    /// <param name="shouldRetry">Предикат для определения, нужно ли делать retry для данной ошибки</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Результат выполнения операции</returns>
    public static async Task<T> ExecuteWithRetryAsync<T>(
        Func<Task<T>> operation,
        RetryOptions options,
        Func<Exception, bool>? shouldRetry = null,
        CancellationToken cancellationToken = default)
    {
        // With retry disabled, the first exception propagates unchanged and nothing is logged.
        if (!options.EnableRetry)
        {
            // Retry отключен, выполняем операцию без повторов
            return await operation();
        }

        Exception? lastException = null;
        var attempt = 0;

        // MaxRetryAttempts counts retries, not calls, so the total number of calls is
        // MaxRetryAttempts + 1. For example, 3 gives 4 calls. A negative value makes no call at
        // all and throws InvalidOperationException below.
        while (attempt <= options.MaxRetryAttempts)
        {
            // The exception filter leaves the final attempt's exception uncaught, so the last
            // failure propagates with its original stack trace.
            try
            {
                // The token is not passed to the operation. Cancellation is observed only during
                // the wait between attempts, where it throws TaskCanceledException.
                return await operation();
            }
            catch (Exception ex) when (attempt < options.MaxRetryAttempts)
            {
                lastException = ex;

                // Проверяем, нужно ли делать retry для данной ошибки
                if (shouldRetry != null && !shouldRetry(ex))
                {
                    // Ошибка не является transient, пробрасываем
                    throw;
                }

                // Вычисляем задержку перед следующей попыткой
                var delay = CalculateDelay(attempt, options);

                // Ждём перед следующей попыткой
                await Task.Delay(delay, cancellationToken);
            }

            attempt++;
        }

        // Если все попытки исчерпаны, возбуждаем последнее исключение
        throw lastException ?? new InvalidOperationException("Retry failed with no exception");
    }

    /// <summary>
    /// Выполняет асинхронную операцию с retry логикой и логированием.
    /// </summary>
    public static async Task<T> ExecuteWithRetryAsync<T>(
        Func<Task<T>> operation,
        RetryOptions options,
        ILogger? logger,
        string operationName,
        CancellationToken cancellationToken = default)
    {
        // The predicate runs, and therefore logs, only for caught failures, meaning every attempt
        // except the last. A cancellation is logged before it is rethrown.
        return await ExecuteWithRetryAsync(
            operation,
            options,
            ex =>
            {
                logger?.LogWarning(ex,
                    "Retryable error during {OperationName}", operationName);
                return IsTransientError(ex);
            },
            cancellationToken);
    }

    /// <summary>
    /// Выполняет асинхронную операцию (без возвращаемого значения) с retry логикой.
    /// </summary>
    public static async Task ExecuteWithRetryAsync(
        Func<Task> operation,
        RetryOptions options,
        Func<Exception, bool>? shouldRetry = null,
        CancellationToken cancellationToken = default)
    {
        // The operation is wrapped as Task<bool> so the same retry loop serves both overloads.
        await ExecuteWithRetryAsync(async () =>
        {
            await operation();
            return true;
        }, options, shouldRetry, cancellationToken);
    }

    /// <summary>
    /// Вычисляет задержку перед следующей попыткой с учётом стратегии и jitter.
    /// </summary>
    private static TimeSpan CalculateDelay(int attemptNumber, RetryOptions options)
    {
        TimeSpan baseDelay;

        // Вычисляем базовую задержку в зависимости от стратегии
        switch (options.Strategy)
        {
            // attemptNumber is zero-based, so the first retry waits BaseDelay under every
            // strategy.
            case RetryStrategy.Fixed:
                baseDelay = options.BaseDelay;
                break;

            // With a 200 ms base, retries wait 200, 400, then 600 ms.
            case RetryStrategy.Linear:
                baseDelay = TimeSpan.FromMilliseconds(
                    options.BaseDelay.TotalMilliseconds * (attemptNumber + 1));
                break;

            // With a 200 ms base and multiplier 2, retries wait 200, 400, 800, then 1600 ms.
            case RetryStrategy.ExponentialBackoff:
                baseDelay = TimeSpan.FromMilliseconds(
                    options.BaseDelay.TotalMilliseconds * Math.Pow(options.BackoffMultiplier, attemptNumber));
                break;

            // An unrecognised strategy behaves as Fixed.
            default:
                baseDelay = options.BaseDelay;
                break;
        }

        // Применяем ограничение максимальной задержки
        if (baseDelay > options.MaxDelay)
        {
            // The cap is applied before jitter, so the final delay can exceed MaxDelay by up to
            // MaxJitterPercent.
            baseDelay = options.MaxDelay;
        }

        // Добавляем jitter (рандомизация) если включено
        if (options.UseJitter && options.MaxJitterPercent > 0)
        {
            baseDelay = AddJitter(baseDelay, options.MaxJitterPercent);
        }

        return baseDelay;
    }

    /// <summary>
    /// Добавляет случайность к задержке для предотвращения thundering herd.
    /// </summary>
    /// <param name="delay">Базовая задержка</param>
    /// <param name="maxJitterPercent">Максимальный процент jitter</param>
    /// <returns>Задержка с applied jitter</returns>
    private static TimeSpan AddJitter(TimeSpan delay, int maxJitterPercent)
    {
        // For example, 1000 ms with 20% jitter gives a uniform value between 800 and 1200 ms.
        var maxJitterMs = delay.TotalMilliseconds * (maxJitterPercent / 100.0);
        var jitterMs = (Random.NextDouble() * 2 - 1) * maxJitterMs; // ±maxJitterPercent%
        var jitteredDelay = delay.TotalMilliseconds + jitterMs;

        // With more than 100% jitter the raw value can go negative, so it is clamped to zero.
        return TimeSpan.FromMilliseconds(Math.Max(0, jitteredDelay));
    }

    /// <summary>
    /// Определяет, является ли исключение transient (временным).
    /// Отмена операции не считается transient, любая другая ошибка - считается.
    /// </summary>
    public static bool IsTransientError(Exception exception)
    {
        // TaskCanceledException derives from OperationCanceledException, so the second check alone
        // covers both.
        if (exception is TaskCanceledException || exception is OperationCanceledException)
        {
            return false; // Отмена - не transient
        }

        return true; // По умолчанию считаем любую ошибку transient
    }

    /// <summary>
    /// Для неидемпотентных вызовов (создание, удаление, увольнение, выдача прав, смена пароля):
    /// повтор только при Unavailable, когда запрос не дошёл до сервера. После таймаута или
    /// внутренней ошибки сервер мог уже выполнить запрос, и повтор дал бы дубликат или ложную ошибку.
    /// </summary>
    public static bool ShouldRetryNonIdempotentGrpcError(Exception exception)
    {
        return exception is RpcException { StatusCode: StatusCode.Unavailable };
    }
}
