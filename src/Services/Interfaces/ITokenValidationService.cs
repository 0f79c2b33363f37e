using AuthClient.Models.Responses;

namespace AuthClient.Services.Interfaces;

/// <summary>
/// Service for token validation operations
/// </summary>
public interface ITokenValidationService
{
    /// <summary>
    /// Validates an access token and returns detailed validation results
    /// </summary>
    /// <param name="accessToken">JWT access token to validate</param>
    /// <param name="serviceId">Service identifier for validation context</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Token validation result with user claims and permissions</returns>
    Task<TokenValidationResult> ValidateTokenAsync(
        string accessToken, 
        string serviceId, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if a user has a specific permission in a service context
    /// </summary>
    /// <param name="userId">User identifier</param>
    /// <param name="serviceId">Service identifier</param>
    /// <param name="permissionCode">Permission code to check</param>
    /// <param name="organizationId">Optional organization context</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Permission check result</returns>
    Task<PermissionCheckResult> CheckPermissionAsync(
        string userId, 
        string serviceId, 
        string permissionCode, 
        string? organizationId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all services that a user has access to
    /// </summary>
    /// <param name="userId">User identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>User services result</returns>
    Task<UserServicesResult> GetUserAvailableServicesAsync(
        string userId, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets information about a specific token
    /// </summary>
    /// <param name="tokenId">Token identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Token information result</returns>
    Task<TokenInfoResult> GetTokenInfoAsync(string tokenId, CancellationToken cancellationToken = default);
}
