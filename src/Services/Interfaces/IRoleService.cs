namespace AuthClient.Services.Interfaces;

using AuthClient.Models.Responses;

/// <summary>
/// Service interface for managing service-specific roles.
/// </summary>
public interface IRoleService
{
    /// <summary>
    /// Creates a new service-specific role.
    /// </summary>
    Task<RoleResult> CreateRoleAsync(
        string name,
        string description,
        string serviceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a role by its ID.
    /// </summary>
    Task<RoleResult> GetRoleAsync(
        string roleId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing role.
    /// </summary>
    Task<RoleResult> UpdateRoleAsync(
        string roleId,
        string name,
        string description,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a role.
    /// </summary>
    Task<OperationResult> DeleteRoleAsync(
        string roleId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Activates a role.
    /// </summary>
    Task<OperationResult> ActivateRoleAsync(
        string roleId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deactivates a role.
    /// </summary>
    Task<OperationResult> DeactivateRoleAsync(
        string roleId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists roles with pagination and filtering.
    /// </summary>
    Task<RolesListResult> ListRolesAsync(
        int page = 1,
        int pageSize = 50,
        string? serviceId = null,
        CancellationToken cancellationToken = default);
}
