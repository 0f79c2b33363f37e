using AuthClient.Models.Responses;

namespace AuthClient.Services.Interfaces;

/// <summary>
/// Service for managing user role assignments and queries
/// </summary>
public interface IUserRoleService
{
    /// <summary>
    /// Assigns a role to a user for a specific service and optional customer context
    /// </summary>
    /// <param name="userId">User identifier</param>
    /// <param name="systemRoleId">Role identifier</param>
    /// <param name="serviceId">Service identifier</param>
    /// <param name="organizationId">Optional customer identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    Task<OperationResult> AssignRoleToUserAsync(
        string userId, 
        string systemRoleId, 
        string serviceId, 
        string? organizationId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a role from a user for a specific service and optional customer context
    /// </summary>
    /// <param name="userId">User identifier</param>
    /// <param name="systemRoleId">Role identifier</param>
    /// <param name="serviceId">Service identifier</param>
    /// <param name="organizationId">Optional customer identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    Task<OperationResult> RemoveRoleFromUserAsync(
        string userId, 
        string systemRoleId, 
        string serviceId, 
        string? organizationId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all roles assigned to a user
    /// </summary>
    /// <param name="userId">User identifier</param>
    /// <param name="serviceId">Optional service identifier filter</param>
    /// <param name="organizationId">Optional customer identifier filter</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>User roles result</returns>
    Task<UserRolesResult> GetUserRolesAsync(
        string userId, 
        string? serviceId = null,
        string? organizationId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all users that have a specific role assigned
    /// </summary>
    /// <param name="systemRoleId">System role identifier</param>
    /// <param name="page">Page number (1-based)</param>
    /// <param name="pageSize">Page size</param>
    /// <param name="organizationId">Optional customer identifier filter</param>
    /// <param name="includeInactive">Include inactive users</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Users with specified role</returns>
    Task<UserListResult> GetUsersByRoleAsync(
        string systemRoleId, 
        int page = 1, 
        int pageSize = 50,
        string? organizationId = null,
        bool includeInactive = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all users that have a specific service role assigned
    /// </summary>
    /// <param name="systemRoleId">System role identifier</param>
    /// <param name="serviceId">Service identifier</param>
    /// <param name="page">Page number (1-based)</param>
    /// <param name="pageSize">Page size</param>
    /// <param name="organizationId">Optional customer identifier filter</param>
    /// <param name="includeInactive">Include inactive users</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Users with specified service role</returns>
    Task<UserListResult> GetUsersByServiceRoleAsync(
        string systemRoleId, 
        string serviceId, 
        int page = 1, 
        int pageSize = 50,
        string? organizationId = null,
        bool includeInactive = false,
        CancellationToken cancellationToken = default);
}
