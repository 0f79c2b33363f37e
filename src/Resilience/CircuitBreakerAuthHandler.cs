using System.Net;
using AuthClient.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthClient.Resilience;

/// <summary>
/// Circuit breaker для HTTP клиентов: после нескольких ошибок подряд запросы сразу получают 503,
/// пока не пройдет пауза (Retry.MaxDelay), затем один пробный запрос решает, закрыть ли цепь
/// </summary>
public class CircuitBreakerAuthHandler : DelegatingHandler
{
    /// <summary>
    /// Число ошибок подряд, после которого цепь размыкается
    /// </summary>
    public const int FailureThreshold = 5;

    private readonly TimeSpan _breakDuration;
    private readonly ILogger<CircuitBreakerAuthHandler> _logger;
    private readonly object _lock = new();
    private int _consecutiveFailures;
    private DateTime _openedAt;

    /// <summary>
    /// Текущее состояние цепи
    /// </summary>
    public CircuitState State { get; private set; }

    /// <summary>
    /// Создает обработчик; пауза размыкания равна наибольшей задержке повторов
    /// </summary>
    public CircuitBreakerAuthHandler(IOptions<AuthClientOptions> options, ILogger<CircuitBreakerAuthHandler> logger)
    {
        _breakDuration = options.Value.Retry.MaxDelay;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var trial = false;
        lock (_lock)
        {
            // Пока пробный запрос не решил, остальные получают тот же ответ, что и при открытой цепи
            if (State != CircuitState.Closed)
            {
                if (State == CircuitState.HalfOpen || DateTime.UtcNow - _openedAt < _breakDuration)
                {
                    _logger.LogWarning("Circuit is open, request to {Url} is rejected", request.RequestUri);
                    return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
                    {
                        ReasonPhrase = "Circuit breaker is open",
                        RequestMessage = request
                    };
                }

                State = CircuitState.HalfOpen;
                trial = true;
            }
        }

        try
        {
            var response = await base.SendAsync(request, cancellationToken);
            if ((int)response.StatusCode >= 500)
                RecordFailure();
            else
                RecordSuccess();
            return response;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            RecordFailure();
            throw;
        }
        finally
        {
            // Отмененный пробный запрос ничего не решил: пробу получает следующий запрос
            if (trial)
                lock (_lock)
                    if (State == CircuitState.HalfOpen)
                        State = CircuitState.Open;
        }
    }

    private void RecordSuccess()
    {
        lock (_lock)
        {
            _consecutiveFailures = 0;
            State = CircuitState.Closed;
        }
    }

    private void RecordFailure()
    {
        lock (_lock)
        {
            _consecutiveFailures++;
            if (State == CircuitState.HalfOpen || _consecutiveFailures >= FailureThreshold)
            {
                State = CircuitState.Open;
                _openedAt = DateTime.UtcNow;
                _logger.LogWarning("Circuit opened after {Failures} consecutive failures", _consecutiveFailures);
            }
        }
    }
}
