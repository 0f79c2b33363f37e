/*
 * Keeps stored auth tokens fresh in the background. When the host starts it with auto-refresh
 * enabled, a timer periodically calls IsRefreshNeededAsync and, if the tokens are flagged or near
 * expiry, calls ForceRefreshAsync. ForceRefreshAsync reads the refresh token from ITokenStorage,
 * calls the scoped IAuthenticationService with retries, stores the new tokens and raises
 * TokensRefreshed or TokenRefreshFailed. A one-permit semaphore stops timer checks from
 * overlapping and lets StopAsync wait for a running check. A linked cancellation source, created
 * in StartAsync and cleared in StopAsync, gates every tick.
 */
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Models.Auth;
using AuthClient.Models.Responses;
using AuthClient.Services.Interfaces;
using AuthClient.TokenManagement;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Implementation of token refresh service with automatic background refresh
/// </summary>
public class TokenRefreshService : ITokenRefreshService, IHostedService
{
    private readonly ITokenStorage _tokenStorage;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly AuthClientOptions _options;
    private readonly ILogger<TokenRefreshService> _logger;
    
    /// <summary>
    /// Stays null unless StartAsync runs with auto-refresh enabled, and is reset to null by
    /// StopAsync.
    /// </summary>
    private Timer? _refreshTimer;
    /// <summary>
    /// Linked to the host's start token, so cancellation from either side stops periodic checks; a
    /// null value is treated as stopped by the timer callback.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// A single permit shared by the timer callback and StopAsync, so at most one periodic check
    /// runs at a time and shutdown can wait for it.
    /// </summary>
    private readonly SemaphoreSlim _refreshSemaphore = new(1, 1);
    /// <summary>
    /// Copied from options so the setters below can change these values at runtime without touching
    /// the options object.
    /// </summary>
    private TimeSpan _refreshCheckInterval;
    private TimeSpan _refreshBeforeExpiration;

    public event EventHandler<TokensRefreshedEventArgs>? TokensRefreshed;
    public event EventHandler<TokenRefreshFailedEventArgs>? TokenRefreshFailed;

    public TokenRefreshService(
        ITokenStorage tokenStorage,
        IServiceScopeFactory scopeFactory,
        IOptions<AuthClientOptions> options,
        ILogger<TokenRefreshService> logger)
    {
        _tokenStorage = tokenStorage ?? throw new ArgumentNullException(nameof(tokenStorage));
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        
        _refreshCheckInterval = _options.TokenRefresh.RefreshCheckInterval;
        _refreshBeforeExpiration = _options.TokenRefresh.RefreshBeforeExpiration;
    }

    #region IHostedService Implementation

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // With auto-refresh off, no timer or cancellation source is created, so StopAsync and the
        // setters find nulls and do nothing to a timer.
        if (!_options.TokenRefresh.EnableAutoRefresh)
        {
            _logger.LogInformation("Token auto-refresh is disabled");
            return Task.CompletedTask;
        }

        _logger.LogInformation("Starting token refresh service with check interval: {Interval}", _refreshCheckInterval);

        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The first tick fires one interval after start, not immediately. For example, with a
        // 30-second interval the first check runs at 30 seconds and then every 30 seconds after
        // that.
        _refreshTimer = new Timer(
            callback: async _ => await CheckAndRefreshIfNeededAsync(),
            state: null,
            dueTime: _refreshCheckInterval,
            period: _refreshCheckInterval);

        _logger.LogInformation("Token refresh service started successfully");
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Stopping token refresh service");

        if (_refreshTimer != null)
        {
            // Disposing the timer first stops new ticks from being scheduled before the token is
            // cancelled and the semaphore is taken.
            await _refreshTimer.DisposeAsync();
            _refreshTimer = null;
        }

        // Cancelling makes any tick that starts later return at its first check, and lets an
        // in-flight refresh stop during its retry delay or service call.
        _cancellationTokenSource?.Cancel();

        // Wait for any ongoing refresh to complete
        await _refreshSemaphore.WaitAsync(cancellationToken);
        try
        {
            _logger.LogInformation("Waiting for ongoing refresh operations to complete");
        }
        finally
        {
            // The permit is released at once because the wait only exists to confirm that no check
            // still holds it.
            _refreshSemaphore.Release();
        }

        // The source is cleared only after the running check has released the semaphore, so that
        // check could still read its token until this point.
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;

        _logger.LogInformation("Token refresh service stopped successfully");
    }

    #endregion

    #region ITokenRefreshService Implementation

    /// <summary>
    /// Force refresh the current tokens
    /// </summary>
    public async Task<TokenRefreshResult> ForceRefreshAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Force refresh requested");

        try
        {
            // Get current tokens
            var currentTokens = await _tokenStorage.GetTokensAsync(cancellationToken);
            // A missing token set is reported through the failure event with RetryCount 0 and
            // error code NO_TOKENS, without calling the authentication service.
            if (currentTokens == null)
            {
                var errorMessage = "No tokens found for refresh";
                _logger.LogWarning(errorMessage);

                var failedArgs = new TokenRefreshFailedEventArgs
                {
                    Exception = new TokenStorageException(errorMessage),
                    FailedAt = DateTime.UtcNow,
                    RetryCount = 0
                };

                TokenRefreshFailed?.Invoke(this, failedArgs);
                return TokenRefreshResult.CreateError(errorMessage, "NO_TOKENS");
            }

            AuthenticationResult? refreshResult = null;
            Exception? lastException = null;

            // Retry logic for the refresh service: up to MaxRefreshAttempts attempts
            for (int attempt = 1; attempt <= _options.TokenRefresh.MaxRefreshAttempts; attempt++)
            {
                try
                {
                    _logger.LogDebug("Refresh attempt {Attempt} of {MaxAttempts}", 
                        attempt, _options.TokenRefresh.MaxRefreshAttempts);

                    // IAuthenticationService is scoped, so this singleton resolves it in a scope of
                    // its own for each attempt.
                    using var scope = _scopeFactory.CreateScope();
                    refreshResult = await scope.ServiceProvider.GetRequiredService<IAuthenticationService>().RefreshTokenAsync(
                        currentTokens.RefreshToken, cancellationToken);

                    // A success ends the loop at once, so refreshResult holds the successful
                    // result when it is checked after the loop.
                    if (refreshResult.Success)
                    {
                        _logger.LogInformation("Tokens refreshed successfully on attempt {Attempt}", attempt);
                        break;
                    }

                    // An unsuccessful result is turned into an exception only so that the failure
                    // event has something to carry.
                    lastException = new AuthenticationException(refreshResult.Message);
                    _logger.LogWarning("Token refresh failed on attempt {Attempt}: {Message}", 
                        attempt, refreshResult.Message);
                }
                catch (Exception ex)
                {
                    // refreshResult is not reset here, so if the final attempt throws, the values
                    // checked after the loop come from an earlier attempt that returned without
                    // throwing.
                    lastException = ex;
                    _logger.LogError(ex, "Exception during token refresh on attempt {Attempt}", attempt);
                }

                // Wait before retry (except for last attempt)
                if (attempt < _options.TokenRefresh.MaxRefreshAttempts)
                {
                    // If cancellation happens during this delay, it throws out of the loop into
                    // the outer catch, which reports UNEXPECTED_ERROR with RetryCount 0.
                    await Task.Delay(_options.TokenRefresh.RefreshRetryDelay, cancellationToken);
                }
            }

            // Storage is updated before the event is raised, so TokensRefreshed handlers, which
            // run synchronously on this call, see the new tokens already stored.
            if (refreshResult?.Success == true)
            {
                // Update tokens in storage
                await _tokenStorage.UpdateTokensAsync(refreshResult.Tokens, cancellationToken);

                // Raise success event
                var successArgs = new TokensRefreshedEventArgs
                {
                    NewTokens = refreshResult.Tokens,
                    RefreshedAt = DateTime.UtcNow
                };

                TokensRefreshed?.Invoke(this, successArgs);

                return TokenRefreshResult.CreateSuccess(refreshResult.Tokens, "Token refreshed successfully");
            }

            // Refresh failed after all attempts
            var failedEventArgs = new TokenRefreshFailedEventArgs
            {
                Exception = lastException ?? new AuthenticationException("Token refresh failed"),
                FailedAt = DateTime.UtcNow,
                RetryCount = _options.TokenRefresh.MaxRefreshAttempts
            };

            TokenRefreshFailed?.Invoke(this, failedEventArgs);

            // When every attempt threw and none returned a result, the message falls back to the
            // fixed text and the error code and details are null.
            return TokenRefreshResult.CreateError(
                refreshResult?.Message ?? "Token refresh failed after all attempts",
                refreshResult?.ErrorCode,
                refreshResult?.ErrorDetails);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during token refresh");

            var failedEventArgs = new TokenRefreshFailedEventArgs
            {
                Exception = ex,
                FailedAt = DateTime.UtcNow,
                RetryCount = 0
            };

            TokenRefreshFailed?.Invoke(this, failedEventArgs);

            return TokenRefreshResult.CreateError(
                $"Unexpected error: {ex.Message}",
                "UNEXPECTED_ERROR",
                ex.ToString());
        }
    }

    /// <summary>
    /// Check if tokens need refresh
    /// </summary>
    public async Task<bool> IsRefreshNeededAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var tokens = await _tokenStorage.GetTokensAsync(cancellationToken);
            if (tokens == null)
            {
                _logger.LogDebug("No tokens found, refresh not needed");
                return false;
            }

            // Check if tokens are marked as needing refresh
            if (tokens.NeedsRefresh)
            {
                _logger.LogDebug("Token needs refresh based on NeedsRefresh property");
                return true;
            }

            // Check if token expires within the refresh buffer
            var timeUntilExpiration = tokens.ExpiresAtDateTime - DateTime.UtcNow;
            if (timeUntilExpiration <= _refreshBeforeExpiration)
            {
                _logger.LogDebug("Token needs refresh: expires in {TimeUntilExpiration}, buffer is {Buffer}", 
                    timeUntilExpiration, _refreshBeforeExpiration);
                return true;
            }

            // Check if we should refresh on first use (for tokens that were just issued)
            if (_options.TokenRefresh.RefreshOnFirstUse && timeUntilExpiration <= TimeSpan.FromMinutes(10))
            {
                _logger.LogDebug("Token needs refresh on first use: expires in {TimeUntilExpiration}", 
                    timeUntilExpiration);
                return true;
            }

            _logger.LogDebug("Token refresh not needed: expires in {TimeUntilExpiration}", timeUntilExpiration);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking if refresh is needed");
            // Storage errors therefore make a periodic check skip its refresh rather than fail,
            // and the next tick tries again.
            return false; // Conservative approach - don't refresh if we can't determine
        }
    }

    /// <summary>
    /// Update refresh check interval
    /// </summary>
    public void SetRefreshCheckInterval(TimeSpan interval)
    {
        // Zero is rejected because a zero period passed to the timer would disable periodic
        // signalling.
        if (interval <= TimeSpan.Zero)
            throw new ArgumentException("Interval must be positive", nameof(interval));

        _logger.LogInformation("Changing refresh check interval from {OldInterval} to {NewInterval}", 
            _refreshCheckInterval, interval);

        _refreshCheckInterval = interval;

        // Update timer if it's running
        if (_refreshTimer != null)
        {
            // Change restarts the schedule, so the next tick comes one full new interval from now.
            // If the timer is not running, the new value is only stored and is used by a later
            // StartAsync.
            _refreshTimer.Change(interval, interval);
        }
    }

    /// <summary>
    /// Update refresh buffer time
    /// </summary>
    public void SetRefreshBuffer(TimeSpan buffer)
    {
        // A buffer of zero is allowed; then only tokens marked NeedsRefresh, expired tokens, or
        // the first-use rule trigger a refresh.
        if (buffer < TimeSpan.Zero)
            throw new ArgumentException("Buffer cannot be negative", nameof(buffer));

        _logger.LogInformation("Changing refresh buffer from {OldBuffer} to {NewBuffer}", 
            _refreshBeforeExpiration, buffer);

        _refreshBeforeExpiration = buffer;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Check if refresh is needed and perform refresh if necessary (called by timer)
    /// </summary>
    private async Task CheckAndRefreshIfNeededAsync()
    {
        // Skip when the service is stopped or stopping
        if (_cancellationTokenSource?.Token.IsCancellationRequested ?? true)
        {
            return;
        }

        // Prevent multiple concurrent refresh attempts
        if (!await _refreshSemaphore.WaitAsync(0))
        {
            _logger.LogDebug("Refresh check already in progress, skipping");
            return;
        }

        try
        {
            _logger.LogDebug("Starting periodic refresh check");

            // Both calls use the service's own token, so StopAsync cancellation reaches storage
            // reads, service calls and retry delays.
            var needsRefresh = await IsRefreshNeededAsync(_cancellationTokenSource!.Token);
            if (needsRefresh)
            {
                _logger.LogInformation("Token refresh needed, starting refresh process");
                
                var refreshResult = await ForceRefreshAsync(_cancellationTokenSource.Token);
                
                if (refreshResult.Success)
                {
                    _logger.LogInformation("Periodic token refresh completed successfully");
                }
                else
                {
                    _logger.LogWarning("Periodic token refresh failed: {Message}", refreshResult.Message);
                }
            }
            else
            {
                _logger.LogDebug("Token refresh not needed at this time");
            }
        }
        catch (Exception ex)
        {
            // Every exception is caught here so that a failing check cannot escape the timer
            // callback, and the semaphore is still released in finally.
            _logger.LogError(ex, "Error during periodic refresh check");
        }
        finally
        {
            _refreshSemaphore.Release();
        }
    }

    #endregion

    #region Cleanup

    /// <summary>
    /// Disposes the synchronization resources directly; StopAsync is the path that also cancels and
    /// waits for a running check.
    /// </summary>
    public void Dispose()
    {
        _refreshTimer?.Dispose();
        _cancellationTokenSource?.Dispose();
        _refreshSemaphore?.Dispose();
    }

    #endregion
}
