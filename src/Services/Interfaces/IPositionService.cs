namespace AuthClient.Services.Interfaces;

using AuthClient.Models.Responses;

/// <summary>
/// Service interface for managing positions in the DORDEMEX ecosystem.
/// </summary>
public interface IPositionService
{
    /// <summary>
    /// Creates a new position.
    /// </summary>
    Task<PositionResult> CreatePositionAsync(
        string name,
        string title,
        string code,
        string? description = null,
        string? externalCode = null,
        string? category = null,
        int level = 1,
        decimal? minSalary = null,
        decimal? maxSalary = null,
        string? requirements = null,
        string? responsibilities = null,
        string? additionalInfo = null,
        string? departmentId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a position by its ID.
    /// </summary>
    Task<PositionResult> GetPositionAsync(
        string positionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a position by its code.
    /// </summary>
    Task<PositionResult> GetPositionByCodeAsync(
        string code,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing position.
    /// </summary>
    Task<PositionResult> UpdatePositionAsync(
        string positionId,
        string? name = null,
        string? title = null,
        string? code = null,
        string? description = null,
        string? externalCode = null,
        string? category = null,
        int? level = null,
        decimal? minSalary = null,
        decimal? maxSalary = null,
        string? requirements = null,
        string? responsibilities = null,
        string? additionalInfo = null,
        string? departmentId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a position.
    /// </summary>
    Task<OperationResult> DeletePositionAsync(
        string positionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists positions with optional filtering.
    /// </summary>
    Task<PositionsListResult> ListPositionsAsync(
        int page = 1,
        int pageSize = 50,
        string? organizationId = null,
        string? category = null,
        int? level = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets positions by category.
    /// </summary>
    Task<PositionsListResult> GetPositionsByCategoryAsync(
        string category,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets positions by level.
    /// </summary>
    Task<PositionsListResult> GetPositionsByLevelAsync(
        int level,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets employee count for a position.
    /// </summary>
    Task<EmployeeCountResult> GetEmployeeCountAsync(
        string positionId,
        CancellationToken cancellationToken = default);
}
