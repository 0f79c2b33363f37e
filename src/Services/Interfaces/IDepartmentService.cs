namespace AuthClient.Services.Interfaces;

using AuthClient.Models.Responses;

/// <summary>
/// Service interface for managing departments (user groups) in the DORDEMEX ecosystem.
/// </summary>
public interface IDepartmentService
{
    /// <summary>
    /// Creates a new department.
    /// </summary>
    Task<DepartmentResult> CreateDepartmentAsync(
        string organizationId,
        string code,
        string name,
        string description,
        string? parentDepartmentId = null,
        int sortOrder = 0,
        string? counterpartyId = null,
        bool isPublic = true,
        string? externalCode = null,
        string? email = null,
        string? phone = null,
        string? address = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a department by its ID.
    /// </summary>
    Task<DepartmentResult> GetDepartmentAsync(
        string departmentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing department.
    /// </summary>
    Task<DepartmentResult> UpdateDepartmentAsync(
        string departmentId,
        string code,
        string name,
        string description,
        string? parentDepartmentId = null,
        int sortOrder = 0,
        string? counterpartyId = null,
        bool isPublic = true,
        string? externalCode = null,
        string? email = null,
        string? phone = null,
        string? address = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Activates a department.
    /// </summary>
    Task<OperationResult> ActivateDepartmentAsync(
        string departmentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deactivates a department.
    /// </summary>
    Task<OperationResult> DeactivateDepartmentAsync(
        string departmentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a department.
    /// </summary>
    Task<OperationResult> DeleteDepartmentAsync(
        string departmentId,
        bool forceDelete = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists departments for an organization.
    /// </summary>
    Task<DepartmentsListResult> ListDepartmentsAsync(
        string organizationId,
        int page = 1,
        int pageSize = 50,
        bool includeInactive = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets child departments of a parent department.
    /// </summary>
    Task<DepartmentsListResult> GetChildDepartmentsAsync(
        string parentDepartmentId,
        bool includeInactive = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets root departments (departments without parent) for an organization.
    /// </summary>
    Task<DepartmentsListResult> GetRootDepartmentsAsync(
        string organizationId,
        bool includeInactive = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the department hierarchy for an organization.
    /// </summary>
    Task<DepartmentsListResult> GetDepartmentHierarchyAsync(
        string organizationId,
        bool includeInactive = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the department path (breadcrumb) from root to specified department.
    /// </summary>
    Task<DepartmentsListResult> GetDepartmentPathAsync(
        string departmentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets users in a department.
    /// </summary>
    Task<DepartmentUsersResult> GetDepartmentUsersAsync(
        string departmentId,
        int page = 1,
        int pageSize = 50,
        bool includeInactive = false,
        CancellationToken cancellationToken = default);
}
