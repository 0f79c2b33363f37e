using AuthClient.Interfaces;
using AuthClient.Models.Auth;
using AuthClient.Utilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace AuthClient.TokenManagement;

/// <summary>
/// Token manager that handles token storage, retrieval, and refresh operations
/// </summary>
public class TokenManager : ITokenManager, IDisposable
{
    private readonly ITokenStore _tokenStore;
    private readonly ILogger<TokenManager> _logger;
    /// <summary>
    /// Initial and maximum count of 1, so at most one caller holds it at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshSemaphore = new(1, 1);
    private readonly object _eventLock = new();
    private readonly TimeSpan _refreshBufferTime;
    private readonly IServiceProvider _serviceProvider;

    private bool _disposed;

    /// <summary>
    /// Event raised when tokens are successfully refreshed
    /// </summary>
    public event EventHandler<TokensRefreshedEventArgs>? TokensRefreshed;

    /// <summary>
    /// Event raised when token refresh fails
    /// </summary>
    public event EventHandler<TokenRefreshFailedEventArgs>? TokenRefreshFailed;

    /// <summary>
    /// Initializes token manager
    /// </summary>
    /// <param name="tokenStore">Token storage implementation</param>
    /// <param name="logger">Logger instance</param>
    /// <param name="configuration">Configuration</param>
    public TokenManager(
        ITokenStore tokenStore,
        ILogger<TokenManager> logger,
        IConfiguration configuration,
        IServiceProvider serviceProvider)
    {
        _tokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _ = configuration ?? throw new ArgumentNullException(nameof(configuration));

        // Read configuration parameters
        var refreshBufferSeconds = configuration.GetValue<int>("AuthClient:TokenRefreshBufferSeconds", 30);
        // The value is whole seconds, and 30 is used when the key is absent, so 30 becomes a
        // buffer of 00:00:30.
        _refreshBufferTime = TimeSpan.FromSeconds(refreshBufferSeconds);
        // Called once per instance with the role claim type, after the other fields are set.
        _tokenStore.Binding(ClaimTypes.Role);
    }

    /// <summary>
    /// Retrieves authentication data from HttpContext or other sources
    /// </summary>
    /// <returns>Authentication data, or null if not retrievable</returns>
    public async Task<AuthData?> GetCurrentAuthDataAsync()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(TokenManager));
        }

        try
        {
            return await this._tokenStore.GetKeysAsync();
        }
        catch (Exception ex)
        {
            // Any store failure is logged and surfaces as null, so only disposal makes this method
            // throw.
            _logger.LogWarning(ex, "Failed to get current auth data");
            return null;
        }
    }

    /// <summary>
    /// Stores authentication data
    /// </summary>
    /// <param name="authResult">Authentication result</param>
    /// <returns>Task</returns>
    public async Task StoreAuthDataAsync(AuthData authResult)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(TokenManager));
        }

        // The disposal check runs first, so a disposed instance reports that even when given null.
        ArgumentNullException.ThrowIfNull(authResult);

        // Store exceptions are not caught here, unlike in the read path, and reach the caller.
        await this._tokenStore.StoreKeysAsync(authResult);
    }

    #region IDisposable Implementation

    /// <summary>
    /// Releases resources used by TokenManager
    /// </summary>
    public void Dispose()
    {
        // Repeated calls return early, so the semaphore is disposed only once.
        if (_disposed)
        {
            return;
        }

        _refreshSemaphore?.Dispose();
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    #endregion
}
