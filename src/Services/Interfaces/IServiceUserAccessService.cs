using AuthClient.Models.Responses;

namespace AuthClient.Services.Interfaces;

/// <summary>
/// Service for accessing user information based on service permissions
/// </summary>
public interface IServiceUserAccessService
{
    /// <summary>
    /// Gets all users that have access to the specified service
    /// </summary>
    /// <param name="serviceId">Service identifier</param>
    /// <param name="page">Page number (1-based)</param>
    /// <param name="pageSize">Page size</param>
    /// <param name="systemRoleId">Optional role filter</param>
    /// <param name="organizationId">Optional organization filter</param>
    /// <param name="includeInactive">Include inactive users</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Service accessible users result</returns>
    Task<ServiceAccessibleUsersResult> GetServiceAccessibleUsersAsync(
        string serviceId, 
        int page = 1, 
        int pageSize = 50, 
        string? systemRoleId = null,
        string? organizationId = null,
        bool includeInactive = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if a specific user has access to a service
    /// </summary>
    /// <param name="userId">User identifier</param>
    /// <param name="serviceId">Service identifier</param>
    /// <param name="organizationId">Optional organization context</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>User service access check result</returns>
    Task<UserServiceAccessCheckResult> CheckUserAccessToServiceAsync(
        string userId, 
        string serviceId,
        string? organizationId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all services that a specific user has access to
    /// </summary>
    /// <param name="userId">User identifier</param>
    /// <param name="organizationId">Optional organization filter</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>User available services result</returns>
    Task<UserServicesResult> GetUserServicesAsync(
        string userId, 
        string? organizationId = null,
        CancellationToken cancellationToken = default);
}
