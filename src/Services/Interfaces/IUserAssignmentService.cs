using AuthClient.Models.Organization;
using AuthClient.Models.Responses;

namespace AuthClient.Services.Interfaces;

/// <summary>
/// Service for managing user assignments within organizations and services
/// </summary>
public interface IUserAssignmentService
{
    /// <summary>
    /// Creates a new user assignment
    /// </summary>
    /// <param name="userId">User identifier</param>
    /// <param name="organizationId">Organization identifier (mandatory for all assignments)</param>
    /// <param name="roleId">System role identifier (mandatory for all assignments)</param>
    /// <param name="positionTitle">Position/title (mandatory for all assignments)</param>
    /// <param name="departmentId">Department identifier (optional)</param>
    /// <param name="serviceId">Service identifier (optional - for service role assignments)</param>
    /// <param name="assignmentType">Type of assignment (WorkGroup, OrganizationPosition, ServiceRole)</param>
    /// <param name="isPrimary">Whether this is the primary assignment</param>
    /// <param name="startDate">Assignment start date</param>
    /// <param name="endDate">Assignment end date (optional)</param>
    /// <param name="notes">Assignment notes (optional)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Assignment creation result</returns>
    Task<UserAssignmentResult> CreateUserAssignmentAsync(
        string userId,
        string organizationId,
        string roleId,
        string positionTitle,
        string? departmentId = null,
        string? serviceId = null,
        UserAssignmentType assignmentType = UserAssignmentType.OrganizationPosition,
        bool isPrimary = false,
        DateTime? startDate = null,
        DateTime? endDate = null,
        string? notes = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing user assignment
    /// </summary>
    /// <param name="assignmentId">Assignment identifier</param>
    /// <param name="departmentId">New department identifier (optional)</param>
    /// <param name="roleId">New system role identifier (optional)</param>
    /// <param name="serviceId">New service identifier (optional)</param>
    /// <param name="positionTitle">New position title (optional)</param>
    /// <param name="isPrimary">Whether this should be the primary assignment</param>
    /// <param name="endDate">New end date (optional)</param>
    /// <param name="notes">New notes (optional)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Assignment update result</returns>
    Task<UserAssignmentResult> UpdateUserAssignmentAsync(
        string assignmentId,
        string? departmentId = null,
        string? roleId = null,
        string? serviceId = null,
        string? positionTitle = null,
        bool? isPrimary = null,
        DateTime? endDate = null,
        string? notes = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Archives a user assignment
    /// </summary>
    /// <param name="assignmentId">Assignment identifier</param>
    /// <param name="archiveReason">Archive reason</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Archive operation result</returns>
    Task<OperationResult> ArchiveUserAssignmentAsync(
        string assignmentId,
        string archiveReason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deactivates a user assignment
    /// </summary>
    /// <param name="assignmentId">Assignment identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Deactivation operation result</returns>
    Task<OperationResult> DeactivateUserAssignmentAsync(
        string assignmentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all assignments for a user
    /// </summary>
    /// <param name="userId">User identifier</param>
    /// <param name="organizationId">Customer identifier (optional filter)</param>
    /// <param name="assignmentType">Assignment type filter (optional)</param>
    /// <param name="includeInactive">Include inactive assignments</param>
    /// <param name="includeArchived">Include archived assignments</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>User assignments result</returns>
    Task<UserAssignmentsListResult> GetUserAssignmentsAsync(
        string userId,
        string? organizationId = null,
        UserAssignmentType? assignmentType = null,
        bool includeInactive = false,
        bool includeArchived = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets assignments for a customer/department
    /// </summary>
    /// <param name="organizationId">Organization identifier</param>
    /// <param name="departmentId">Department identifier (optional)</param>
    /// <param name="assignmentType">Assignment type filter (optional)</param>
    /// <param name="page">Page number (1-based)</param>
    /// <param name="pageSize">Page size</param>
    /// <param name="includeInactive">Include inactive assignments</param>
    /// <param name="includeArchived">Include archived assignments</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Organization assignments result</returns>
    Task<UserAssignmentsListResult> GetOrganizationAssignmentsAsync(
        string organizationId,
        string? departmentId = null,
        UserAssignmentType? assignmentType = null,
        int page = 1,
        int pageSize = 50,
        bool includeInactive = false,
        bool includeArchived = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets an assignment as the primary assignment for a user
    /// </summary>
    /// <param name="userId">User identifier</param>
    /// <param name="assignmentId">Assignment identifier to set as primary</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    Task<OperationResult> SetPrimaryAssignmentAsync(
        string userId,
        string assignmentId,
        CancellationToken cancellationToken = default);
}
