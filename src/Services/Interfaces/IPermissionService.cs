namespace AuthClient.Services.Interfaces;

using AuthClient.Models.Responses;

/// <summary>
/// Service interface for managing permissions in the DORDEMEX ecosystem.
/// </summary>
public interface IPermissionService
{
    /// <summary>
    /// Creates a new permission.
    /// </summary>
    Task<PermissionResult> CreatePermissionAsync(
        string code,
        string name,
        string description,
        string serviceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a permission by its ID.
    /// </summary>
    Task<PermissionResult> GetPermissionAsync(
        string permissionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing permission.
    /// </summary>
    Task<PermissionResult> UpdatePermissionAsync(
        string permissionId,
        string name,
        string description,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a permission.
    /// </summary>
    Task<OperationResult> DeletePermissionAsync(
        string permissionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists permissions for a service.
    /// </summary>
    Task<PermissionsListResult> ListPermissionsAsync(
        int page = 1,
        int pageSize = 50,
        string? serviceId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Assigns a permission to a role.
    /// </summary>
    Task<OperationResult> AssignPermissionToRoleAsync(
        string roleId,
        string permissionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a permission from a role.
    /// </summary>
    Task<OperationResult> RemovePermissionFromRoleAsync(
        string roleId,
        string permissionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets permissions assigned to a role.
    /// </summary>
    Task<PermissionsListResult> GetRolePermissionsAsync(
        string roleId,
        CancellationToken cancellationToken = default);
}
