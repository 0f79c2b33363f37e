using AuthClient.Models.Responses;

namespace AuthClient.Services.Interfaces;

/// <summary>
/// Service for managing user-customer relationships and membership
/// </summary>
public interface IUserOrganizationService
{
    /// <summary>
    /// Adds a user to a customer organization
    /// </summary>
    /// <param name="userId">User identifier</param>
    /// <param name="organizationId">Organization identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    Task<OperationResult> AddUserToOrganizationAsync(
        string userId, 
        string organizationId, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a user from a customer organization
    /// </summary>
    /// <param name="userId">User identifier</param>
    /// <param name="organizationId">Organization identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    Task<OperationResult> RemoveUserFromOrganizationAsync(
        string userId, 
        string organizationId, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all customer organizations that a user belongs to
    /// </summary>
    /// <param name="userId">User identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>User organizations result</returns>
    Task<OrganizationsListResult> GetUserOrganizationsAsync(
        string userId, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets a customer as the user's primary organization
    /// </summary>
    /// <param name="userId">User identifier</param>
    /// <param name="organizationId">Organization identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    Task<OperationResult> SetUserPrimaryOrganizationAsync(
        string userId, 
        string organizationId, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets comprehensive user service access information including organizations and positions
    /// </summary>
    /// <param name="userId">User identifier</param>
    /// <param name="serviceId">Optional service identifier filter</param>
    /// <param name="organizationId">Optional customer filter</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>User service access details result</returns>
    Task<UserServiceAccessDetailResult> GetUserServiceAccessAsync(
        string userId, 
        string? serviceId = null,
        string? organizationId = null,
        CancellationToken cancellationToken = default);
}
