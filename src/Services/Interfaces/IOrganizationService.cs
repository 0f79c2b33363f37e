namespace AuthClient.Services.Interfaces;

using AuthClient.Models.Responses;

/// <summary>
/// Service interface for managing organizations in the DORDEMEX ecosystem.
/// </summary>
public interface IOrganizationService
{
    /// <summary>
    /// Creates a new organization.
    /// </summary>
    Task<OrganizationResult> CreateOrganizationAsync(
        string code,
        string name,
        string description,
        string? parentOrganizationId = null,
        bool twoFactorEnabled = false,
        AuthClient.Models.Common.TwoFactorAuthType twoFactorType = AuthClient.Models.Common.TwoFactorAuthType.Disabled,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets an organization by its ID.
    /// </summary>
    Task<OrganizationResult> GetOrganizationAsync(
        string organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing organization.
    /// </summary>
    Task<OrganizationResult> UpdateOrganizationAsync(
        string organizationId,
        string code,
        string name,
        string description,
        bool? twoFactorEnabled = null,
        AuthClient.Models.Common.TwoFactorAuthType? twoFactorType = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deactivates an organization.
    /// </summary>
    Task<OperationResult> DeactivateOrganizationAsync(
        string organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Activates an organization.
    /// </summary>
    Task<OperationResult> ActivateOrganizationAsync(
        string organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes an organization.
    /// </summary>
    Task<OperationResult> DeleteOrganizationAsync(
        string organizationId,
        bool forceDelete = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists organizations with pagination and filtering.
    /// </summary>
    Task<OrganizationsListResult> ListOrganizationsAsync(
        int page = 1,
        int pageSize = 50,
        string? parentOrganizationId = null,
        bool includeInactive = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets child organizations of a parent organization.
    /// </summary>
    Task<OrganizationsListResult> GetChildOrganizationsAsync(
        string parentOrganizationId,
        bool includeAllLevels = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets the parent organization for a child organization.
    /// </summary>
    Task<OperationResult> SetParentOrganizationAsync(
        string organizationId,
        string parentOrganizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets users in an organization.
    /// </summary>
    Task<OrganizationUsersResult> GetOrganizationUsersAsync(
        string organizationId,
        int page = 1,
        int pageSize = 50,
        bool includeChildOrganizations = false,
        CancellationToken cancellationToken = default);
}
