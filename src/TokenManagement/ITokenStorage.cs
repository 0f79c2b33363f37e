using AuthClient.Models.Auth;

namespace AuthClient.TokenManagement;

/// <summary>
/// Service for secure token storage and retrieval
/// </summary>
public interface ITokenStorage
{
    /// <summary>
    /// Saves authentication tokens securely
    /// </summary>
    /// <param name="tokens">Authentication tokens to save</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task SaveTokensAsync(AuthTokens tokens, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves stored authentication tokens
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Stored tokens or null if not available</returns>
    Task<AuthTokens?> GetTokensAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates existing tokens (typically after refresh)
    /// </summary>
    /// <param name="tokens">Updated tokens</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task UpdateTokensAsync(AuthTokens tokens, CancellationToken cancellationToken = default);

    /// <summary>
    /// Clears all stored tokens
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    Task ClearTokensAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if tokens are available and valid
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if valid tokens exist</returns>
    Task<bool> HasValidTokensAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the current access token if available
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Current access token or null if not available</returns>
    Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the current refresh token if available
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Current refresh token or null if not available</returns>
    Task<string?> GetRefreshTokenAsync(CancellationToken cancellationToken = default);
}
