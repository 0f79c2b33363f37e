using AuthClient.Models.Responses;

namespace AuthClient.Services.Interfaces;

/// <summary>
/// Service for simple service-to-service authentication.
/// Handles ClientCredentials token acquisition and service access validation.
/// </summary>
public interface IServiceToServiceAuthenticationService
{
    /// <summary>
    /// Gets a ClientCredentials service token from AuthServer.
    /// This token represents the calling service's identity and permissions.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Service JWT token to be passed in the X-Service-Token header</returns>
    Task<string> GetServiceTokenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates if the calling service has access to call the target service.
    /// Uses the X-Service-Token header (ClientCredentials token) for validation.
    /// </summary>
    /// <param name="callingServiceToken">ClientCredentials token of calling service (from X-Service-Token header)</param>
    /// <param name="targetServiceId">ID of the service being called</param>
    /// <param name="requestId">Request ID for logging and correlation</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Validation result with success status and friendly error messages</returns>
    Task<ServiceAccessValidationResult> ValidateAccessFromTokenAsync(
        string callingServiceToken,
        string targetServiceId,
        string requestId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if the current service token is expiring soon and should be refreshed.
    /// </summary>
    /// <param name="token">Token to check</param>
    /// <param name="threshold">Time threshold for expiration check</param>
    /// <returns>True if token is expiring soon</returns>
    bool IsTokenExpiringSoon(string token, TimeSpan threshold);

    /// <summary>
    /// Refreshes the service token immediately.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>New service JWT token</returns>
    Task<string> RefreshServiceTokenNowAsync(CancellationToken cancellationToken = default);
}
