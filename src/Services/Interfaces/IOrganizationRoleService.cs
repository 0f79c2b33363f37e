namespace AuthClient.Services.Interfaces;

using AuthClient.Models.Responses;

/// <summary>
/// Service interface for managing organization-specific roles.
/// </summary>
public interface IOrganizationRoleService
{
    /// <summary>
    /// Creates a new organization role.
    /// </summary>
    Task<RoleResult> CreateOrganizationRoleAsync(
        string name,
        string description,
        string organizationId,
        int twoFactorType = 0,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets an organization role by its ID.
    /// </summary>
    Task<RoleResult> GetOrganizationRoleAsync(
        string organizationRoleId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing organization role.
    /// </summary>
    Task<RoleResult> UpdateOrganizationRoleAsync(
        string organizationRoleId,
        string name,
        string description,
        int? twoFactorType = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes an organization role.
    /// </summary>
    Task<OperationResult> DeleteOrganizationRoleAsync(
        string organizationRoleId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Activates an organization role.
    /// </summary>
    Task<OperationResult> ActivateOrganizationRoleAsync(
        string organizationRoleId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deactivates an organization role.
    /// </summary>
    Task<OperationResult> DeactivateOrganizationRoleAsync(
        string organizationRoleId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists organization roles with pagination.
    /// </summary>
    Task<RolesListResult> ListOrganizationRolesAsync(
        string organizationId,
        int page = 1,
        int pageSize = 50,
        CancellationToken cancellationToken = default);
}
