namespace AuthClient.Resilience;

/// <summary>
/// Состояние circuit breaker'а
/// </summary>
public enum CircuitState
{
    /// <summary>
    /// Closed is 0 and therefore the default value. This enum has no string JSON converter, so it
    /// serializes as a number.
    /// </summary>
    Closed,
    Open,
    HalfOpen
}
