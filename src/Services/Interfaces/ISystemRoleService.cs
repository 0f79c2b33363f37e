using AuthClient.Models.Common;
using AuthClient.Models.Responses;

namespace AuthClient.Services.Interfaces;

/// <summary>
/// Service for managing system roles (global roles, not service-specific)
/// </summary>
public interface ISystemRoleService
{
    /// <summary>
    /// Creates a new system role
    /// </summary>
    /// <param name="name">Role name</param>
    /// <param name="description">Role description</param>
    /// <param name="code">Unique role code</param>
    /// <param name="twoFactorEnabled">Enable two-factor authentication</param>
    /// <param name="twoFactorType">Two-factor authentication type</param>
    /// <param name="twoFactorPeriodDays">Two-factor password change period in days</param>
    /// <param name="permissionIds">Permission identifiers to assign</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Role result with created role information</returns>
    Task<RoleResult> CreateSystemRoleAsync(
        string name, 
        string description, 
        string code, 
        bool twoFactorEnabled = false,
        TwoFactorAuthType twoFactorType = TwoFactorAuthType.Disabled,
        int twoFactorPeriodDays = 0,
        string[]? permissionIds = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets system role information
    /// </summary>
    /// <param name="systemRoleId">System role identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Role result with role information or null if not found</returns>
    Task<RoleResult> GetSystemRoleAsync(string systemRoleId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets system role by code
    /// </summary>
    /// <param name="code">System role code</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Role result with role information or null if not found</returns>
    Task<RoleResult> GetSystemRoleByCodeAsync(string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates a system role
    /// </summary>
    /// <param name="systemRoleId">System role identifier</param>
    /// <param name="name">Updated role name (null to keep)</param>
    /// <param name="description">Updated role description (null to keep)</param>
    /// <param name="twoFactorEnabled">Enable two-factor authentication (optional)</param>
    /// <param name="twoFactorType">Two-factor authentication type (optional)</param>
    /// <param name="twoFactorPeriodDays">Two-factor password change period in days (optional)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Role result</returns>
    Task<RoleResult> UpdateSystemRoleAsync(
        string systemRoleId,
        string? name,
        string? description,
        bool? twoFactorEnabled = null,
        TwoFactorAuthType? twoFactorType = null,
        int? twoFactorPeriodDays = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a system role
    /// </summary>
    /// <param name="systemRoleId">System role identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    Task<OperationResult> DeleteSystemRoleAsync(string systemRoleId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Activates a system role
    /// </summary>
    /// <param name="systemRoleId">System role identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    Task<OperationResult> ActivateSystemRoleAsync(string systemRoleId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deactivates a system role
    /// </summary>
    /// <param name="systemRoleId">System role identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    Task<OperationResult> DeactivateSystemRoleAsync(string systemRoleId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists all system roles with pagination
    /// </summary>
    /// <param name="page">Page number (1-based)</param>
    /// <param name="pageSize">Page size</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Roles list result</returns>
    Task<RolesListResult> ListSystemRolesAsync(
        int page = 1, 
        int pageSize = 50, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Assigns a permission to a system role
    /// </summary>
    /// <param name="roleId">Role identifier</param>
    /// <param name="permissionId">Permission identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    Task<OperationResult> AssignPermissionToSystemRoleAsync(
        string roleId, 
        string permissionId, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a permission from a system role
    /// </summary>
    /// <param name="roleId">Role identifier</param>
    /// <param name="permissionId">Permission identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    Task<OperationResult> RemovePermissionFromSystemRoleAsync(
        string roleId, 
        string permissionId, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets permissions assigned to a system role
    /// </summary>
    /// <param name="roleId">Role identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Permissions list result</returns>
    Task<PermissionsListResult> GetSystemRolePermissionsAsync(
        string roleId, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Assigns a system role to a service (creates ServiceRole)
    /// </summary>
    /// <param name="roleId">System role identifier</param>
    /// <param name="serviceId">Service identifier to assign the role to</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    Task<OperationResult> AssignSystemRoleToServiceAsync(
        string roleId,
        string serviceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a system role from a service (removes ServiceRole)
    /// </summary>
    /// <param name="roleId">System role identifier</param>
    /// <param name="serviceId">Service identifier to remove the role from</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    Task<OperationResult> RemoveSystemRoleFromServiceAsync(
        string roleId,
        string serviceId,
        CancellationToken cancellationToken = default);
}
