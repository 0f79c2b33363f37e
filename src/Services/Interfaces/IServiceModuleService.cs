namespace AuthClient.Services.Interfaces;

using AuthClient.Models.Responses;

/// <summary>
/// Service interface for managing service modules in the DORDEMEX ecosystem.
/// </summary>
public interface IServiceModuleService
{
    /// <summary>
    /// Creates a new service module.
    /// </summary>
    Task<ServiceModuleResult> CreateServiceModuleAsync(
        string code,
        string name,
        string description,
        string serviceId,
        int defaultDisplayOrder = 0,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a service module by its ID.
    /// </summary>
    Task<ServiceModuleResult> GetServiceModuleAsync(
        string moduleId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing service module.
    /// </summary>
    Task<ServiceModuleResult> UpdateServiceModuleAsync(
        string moduleId,
        string name,
        string description,
        int defaultDisplayOrder,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a service module.
    /// </summary>
    Task<OperationResult> DeleteServiceModuleAsync(
        string moduleId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Activates a service module.
    /// </summary>
    Task<OperationResult> ActivateServiceModuleAsync(
        string moduleId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deactivates a service module.
    /// </summary>
    Task<OperationResult> DeactivateServiceModuleAsync(
        string moduleId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists service modules with pagination and filtering.
    /// </summary>
    Task<ServiceModulesListResult> ListServiceModulesAsync(
        int page = 1,
        int pageSize = 50,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets service modules by service ID.
    /// </summary>
    Task<ServiceModulesListResult> GetServiceModulesByServiceAsync(
        string serviceId,
        bool activeOnly = true,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Links a service module to a service.
    /// </summary>
    Task<ServiceModuleLinkResult> LinkModuleToServiceAsync(
        string serviceId,
        string serviceModuleId,
        int displayOrder,
        bool isEnabled = true,
        string? customName = null,
        string? customDescription = null,
        string? constraints = null,
        string? configuration = null,
        bool requiresExtraPermission = false,
        DateTime? startDate = null,
        DateTime? endDate = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlinks a service module from a service.
    /// </summary>
    Task<OperationResult> UnlinkModuleFromServiceAsync(
        string linkId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates a service module-service link.
    /// </summary>
    Task<ServiceModuleLinkResult> UpdateServiceModuleLinkAsync(
        string linkId,
        string? linkType = null,
        bool? isEnabled = null,
        string? customDescription = null,
        string? configuration = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a service module-service link by its ID.
    /// </summary>
    Task<ServiceModuleLinkResult> GetServiceModuleLinkAsync(
        string linkId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists service module-service links with pagination and filtering.
    /// </summary>
    Task<ServiceModuleLinksListResult> ListServiceModuleLinksAsync(
        string? moduleId,
        bool activeOnly = true,
        int page = 1,
        int pageSize = 50,
        CancellationToken cancellationToken = default);
}
