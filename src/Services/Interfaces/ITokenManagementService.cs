using AuthClient.Models.Responses;

namespace AuthClient.Services.Interfaces;

/// <summary>
/// Service for token management operations (list, revoke, cleanup, statistics)
/// </summary>
public interface ITokenManagementService
{
    /// <summary>
    /// Gets active tokens for a specific user
    /// </summary>
    /// <param name="userId">User identifier</param>
    /// <param name="page">Page number (1-based)</param>
    /// <param name="pageSize">Page size</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Active tokens result</returns>
    Task<ActiveTokensResult> GetUserActiveTokensAsync(
        string userId, 
        int page = 1, 
        int pageSize = 20, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets active tokens for a specific service
    /// </summary>
    /// <param name="serviceId">Service identifier</param>
    /// <param name="page">Page number (1-based)</param>
    /// <param name="pageSize">Page size</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Active tokens result</returns>
    Task<ActiveTokensResult> GetServiceActiveTokensAsync(
        string serviceId, 
        int page = 1, 
        int pageSize = 20, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Revokes a specific token
    /// </summary>
    /// <param name="tokenId">Token identifier</param>
    /// <param name="reason">Revocation reason</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    Task<OperationResult> RevokeTokenAsync(
        string tokenId, 
        string reason, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Revokes all tokens for a user
    /// </summary>
    /// <param name="userId">User identifier</param>
    /// <param name="reason">Revocation reason</param>
    /// <param name="excludeCurrent">Exclude current session tokens</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Bulk revocation result</returns>
    Task<BulkRevokeResult> RevokeUserTokensAsync(
        string userId, 
        string reason, 
        bool excludeCurrent = false, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Revokes all tokens for a service
    /// </summary>
    /// <param name="serviceId">Service identifier</param>
    /// <param name="reason">Revocation reason</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Bulk revocation result</returns>
    Task<BulkRevokeResult> RevokeServiceTokensAsync(
        string serviceId, 
        string reason, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Cleans up expired tokens
    /// </summary>
    /// <param name="daysOld">Cleanup tokens older than specified days</param>
    /// <param name="dryRun">Show what would be cleaned without actually removing</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Cleanup result</returns>
    Task<CleanupResult> CleanupExpiredTokensAsync(
        int daysOld = 30, 
        bool dryRun = false, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets token usage statistics
    /// </summary>
    /// <param name="startDate">Start date for statistics period</param>
    /// <param name="endDate">End date for statistics period</param>
    /// <param name="includeDetails">Include detailed breakdown</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Token statistics result</returns>
    Task<TokenStatisticsResult> GetTokenStatisticsAsync(
        DateTime? startDate = null,
        DateTime? endDate = null,
        bool includeDetails = false,
        CancellationToken cancellationToken = default);
}
