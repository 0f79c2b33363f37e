namespace AuthClient.Services.Interfaces;

using AuthClient.Models.Responses;

/// <summary>
/// Service interface for managing services in the DORDEMEX ecosystem.
/// </summary>
public interface IServiceManagementService
{
    /// <summary>
    /// Registers a new service with the system.
    /// </summary>
    Task<ServiceResult> RegisterServiceAsync(
        string code,
        string name,
        string description,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a service by its ID.
    /// </summary>
    Task<ServiceResult> GetServiceAsync(
        string serviceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing service.
    /// </summary>
    Task<ServiceResult> UpdateServiceAsync(
        string serviceId,
        string name,
        string description,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Activates a service.
    /// </summary>
    Task<OperationResult> ActivateServiceAsync(
        string serviceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deactivates a service.
    /// </summary>
    Task<OperationResult> DeactivateServiceAsync(
        string serviceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists services with pagination and filtering.
    /// </summary>
    Task<ServicesListResult> ListServicesAsync(
        int page = 1,
        int pageSize = 50,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Regenerates service credentials (ApiKey and ApiSecret).
    /// </summary>
    Task<ServiceCredentialsResult> RegenerateCredentialsAsync(
        string serviceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Assigns a permission to a service.
    /// </summary>
    Task<OperationResult> AssignPermissionToServiceAsync(
        string serviceId,
        string permissionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a permission from a service.
    /// </summary>
    Task<OperationResult> RemovePermissionFromServiceAsync(
        string serviceId,
        string permissionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets permissions assigned to a service.
    /// </summary>
    Task<ServicePermissionsResult> GetServicePermissionsAsync(
        string serviceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets usage statistics for a service.
    /// </summary>
    Task<ServiceUsageStatsResult> GetServiceUsageStatsAsync(
        string serviceId,
        DateTime? startDate = null,
        DateTime? endDate = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Grants one registered service a permission code on another service; a null expiry date
    /// passes no expiry with the grant.
    /// </summary>
    Task<ServiceToServicePermissionResult> GrantServiceToServicePermissionAsync(
        string sourceServiceId,
        string targetServiceId,
        string permissionCode,
        string? description = null,
        DateTime? expiryDate = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the id of a service-to-service grant, not the id of a service or of a catalogue
    /// permission.
    /// </summary>
    Task<OperationResult> RevokeServiceToServicePermissionAsync(
        string permissionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Both service ids are optional filters; when both are null no source or target filter is
    /// sent.
    /// </summary>
    Task<ServiceToServicePermissionsListResult> ListServiceToServicePermissionsAsync(
        string? sourceServiceId = null,
        string? targetServiceId = null,
        int page = 1,
        int pageSize = 50,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the users who can reach the given service, one page at a time.
    /// </summary>
    Task<ServiceAccessibleUsersResult> GetServiceAccessibleUsersAsync(
        string serviceId,
        int page = 1,
        int pageSize = 50,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks whether one user has access to one service, without listing the service's other
    /// users.
    /// </summary>
    Task<UserServiceAccessCheckResult> CheckUserAccessToServiceAsync(
        string serviceId,
        string userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the services that the given user has access to, in a single call with no paging.
    /// </summary>
    Task<UserServicesResult> GetUserServicesAsync(
        string userId,
        CancellationToken cancellationToken = default);

}
