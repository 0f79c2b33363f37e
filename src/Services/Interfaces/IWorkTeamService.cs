using AuthClient.Models.Common;
using AuthClient.Models.Responses;

namespace AuthClient.Services.Interfaces;

/// <summary>
/// Service for managing WorkTeams (teams/groups within organizations)
/// </summary>
public interface IWorkTeamService
{
    /// <summary>
    /// Creates a new workteam (team/group)
    /// </summary>
    /// <param name="name">Workteam name</param>
    /// <param name="code">Unique workteam code within the customer (mandatory)</param>
    /// <param name="organizationId">Customer identifier</param>
    /// <param name="description">Workteam description</param>
    /// <param name="externalCode">External system code</param>
    /// <param name="parentWorkTeamId">Parent workteam identifier for hierarchy</param>
    /// <param name="displayOrder">Display order for sorting</param>
    /// <param name="startDate">Team start date (optional)</param>
    /// <param name="endDate">Team end date (optional)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Workteam result</returns>
    Task<WorkTeamResult> CreateWorkTeamAsync(
        string name,
        string code,
        string organizationId,
        string? description = null,
        string? externalCode = null,
        string? parentWorkTeamId = null,
        int displayOrder = 0,
        DateTime? startDate = null,
        DateTime? endDate = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets workteam information by ID
    /// </summary>
    /// <param name="workteamId">Workteam identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Workteam result</returns>
    Task<WorkTeamResult> GetWorkTeamAsync(
        string workteamId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets workteam information by code
    /// </summary>
    /// <param name="code">Workteam code</param>
    /// <param name="organizationId">Customer identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Workteam result</returns>
    Task<WorkTeamResult> GetWorkTeamByCodeAsync(
        string code,
        string organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates workteam information
    /// </summary>
    /// <param name="workteamId">Workteam identifier</param>
    /// <param name="name">Updated workteam name (optional)</param>
    /// <param name="description">Updated workteam description (optional)</param>
    /// <param name="code">Updated workteam code (optional)</param>
    /// <param name="externalCode">Updated external code (optional)</param>
    /// <param name="parentWorkTeamId">Updated parent workteam identifier (optional)</param>
    /// <param name="displayOrder">Updated display order (optional)</param>
    /// <param name="startDate">Updated start date (optional)</param>
    /// <param name="endDate">Updated end date (optional)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Workteam result</returns>
    Task<WorkTeamResult> UpdateWorkTeamAsync(
        string workteamId,
        string? name = null,
        string? description = null,
        string? code = null,
        string? externalCode = null,
        string? parentWorkTeamId = null,
        int? displayOrder = null,
        DateTime? startDate = null,
        DateTime? endDate = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a workteam (with dependency check)
    /// </summary>
    /// <param name="workteamId">Workteam identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    Task<OperationResult> DeleteWorkTeamAsync(
        string workteamId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists all workteams with pagination
    /// </summary>
    /// <param name="page">Page number (1-based)</param>
    /// <param name="pageSize">Page size</param>
    /// <param name="organizationId">Optional organization filter</param>
    /// <param name="parentWorkTeamId">Optional parent workteam filter (for listing children)</param>
    /// <param name="includeInactive">Include inactive workteams</param>
    /// <param name="includeCompleted">Include completed workteams</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Workteams list result</returns>
    Task<WorkTeamsListResult> ListWorkTeamsAsync(
        int page = 1,
        int pageSize = 50,
        string? organizationId = null,
        string? parentWorkTeamId = null,
        bool includeInactive = false,
        bool includeCompleted = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets workteams by customer
    /// </summary>
    /// <param name="organizationId">Organization identifier</param>
    /// <param name="includeInactive">Include inactive workteams</param>
    /// <param name="includeCompleted">Include completed workteams</param>
    /// <param name="onlyRootWorkTeams">Only return root-level workteams (no parent)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Workteams list result</returns>
    Task<WorkTeamsListResult> GetWorkTeamsByOrganizationAsync(
        string organizationId,
        bool includeInactive = false,
        bool includeCompleted = false,
        bool onlyRootWorkTeams = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets child workteams for a parent workteam
    /// </summary>
    /// <param name="parentWorkTeamId">Parent workteam identifier</param>
    /// <param name="includeInactive">Include inactive workteams</param>
    /// <param name="recursive">Include all descendants recursively</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Child workteams result</returns>
    Task<WorkTeamsListResult> GetChildWorkTeamsAsync(
        string parentWorkTeamId,
        bool includeInactive = false,
        bool recursive = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets workteam hierarchy (parent-child relationships)
    /// </summary>
    /// <param name="workteamId">Workteam identifier</param>
    /// <param name="maxDepth">Maximum depth to retrieve (0 = unlimited)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Workteam hierarchy result</returns>
    Task<WorkTeamHierarchyResult> GetWorkTeamHierarchyAsync(
        string workteamId,
        int maxDepth = 0,
        CancellationToken cancellationToken = default);
}
