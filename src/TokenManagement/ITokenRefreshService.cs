using AuthClient.Models.Responses;

namespace AuthClient.TokenManagement;

/// <summary>
/// Service for automatic token refresh management
/// </summary>
public interface ITokenRefreshService
{
    /// <summary>
    /// Event fired when tokens are successfully refreshed
    /// </summary>
    event EventHandler<TokensRefreshedEventArgs>? TokensRefreshed;

    /// <summary>
    /// Event fired when token refresh fails
    /// </summary>
    event EventHandler<TokenRefreshFailedEventArgs>? TokenRefreshFailed;

    /// <summary>
    /// Starts the token refresh service
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stops the token refresh service
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Forces an immediate token refresh
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Token refresh result</returns>
    Task<TokenRefreshResult> ForceRefreshAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if tokens need refresh
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if refresh is needed</returns>
    Task<bool> IsRefreshNeededAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Sets how often refresh checks run. This contract sets no range, so whether zero or negative
    /// intervals are rejected, and whether a running service applies the change before its next
    /// check, is left to the implementation.
    /// </summary>
    void SetRefreshCheckInterval(TimeSpan interval);
    /// <summary>
    /// Sets the refresh buffer. This contract states no relation to IsRefreshNeededAsync and no
    /// bounds, so callers should not assume a zero or negative buffer is valid.
    /// </summary>
    void SetRefreshBuffer(TimeSpan buffer);
}
