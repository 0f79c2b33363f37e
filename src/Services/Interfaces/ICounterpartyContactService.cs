namespace AuthClient.Services.Interfaces;

using AuthClient.Models.Responses;

/// <summary>
/// Service interface for managing counterparty contact persons.
/// </summary>
public interface ICounterpartyContactService
{
    /// <summary>
    /// Creates a new counterparty contact person.
    /// </summary>
    Task<CounterpartyContactResult> CreateCounterpartyContactAsync(
        string counterpartyId,
        int type,
        string organizationId,
        string name,
        string? departmentId = null,
        string? employeeContactId = null,
        string? personId = null,
        string? title = null,
        string? address = null,
        bool isPrimary = false,
        string? responsibility = null,
        string? languages = null,
        string? timeZone = null,
        string? additionalInfo = null,
        string? notes = null,
        DateTime? lastContactDate = null,
        int displayOrder = 0,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a counterparty contact by its ID.
    /// </summary>
    Task<CounterpartyContactResult> GetCounterpartyContactAsync(
        string contactId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing counterparty contact.
    /// </summary>
    Task<CounterpartyContactResult> UpdateCounterpartyContactAsync(
        string contactId,
        string? name = null,
        string? departmentId = null,
        string? employeeContactId = null,
        string? personId = null,
        string? title = null,
        string? address = null,
        bool? isPrimary = null,
        string? responsibility = null,
        string? languages = null,
        string? timeZone = null,
        string? additionalInfo = null,
        string? notes = null,
        DateTime? lastContactDate = null,
        int? displayOrder = null,
        bool? isMarkedAsOutdated = null,
        string? outdatedReason = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a counterparty contact.
    /// </summary>
    Task<OperationResult> DeleteCounterpartyContactAsync(
        string contactId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists counterparty contacts with optional filtering.
    /// </summary>
    Task<CounterpartyContactsListResult> ListCounterpartyContactsAsync(
        int page = 1,
        int pageSize = 50,
        string? counterpartyId = null,
        string? organizationId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets counterparty contacts by counterparty ID.
    /// </summary>
    Task<CounterpartyContactsListResult> GetByCounterpartyIdAsync(
        string counterpartyId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets counterparty contacts by organization ID.
    /// </summary>
    Task<CounterpartyContactsListResult> GetByOrganizationIdAsync(
        string organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets counterparty contacts by department ID.
    /// </summary>
    Task<CounterpartyContactsListResult> GetByDepartmentIdAsync(
        string departmentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the primary contact for a counterparty.
    /// </summary>
    Task<CounterpartyContactResult> GetPrimaryContactAsync(
        string counterpartyId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks a contact as outdated.
    /// </summary>
    Task<CounterpartyContactResult> MarkAsOutdatedAsync(
        string contactId,
        string markedByOrganizationId,
        string reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Migrates a contact to a person (HR system migration).
    /// </summary>
    Task<CounterpartyContactResult> MigrateToPersonAsync(
        string contactId,
        string personId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets contacts that can be migrated to persons.
    /// </summary>
    Task<CounterpartyContactsListResult> GetMigrateableContactsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets a contact as primary.
    /// </summary>
    Task<CounterpartyContactResult> SetPrimaryContactAsync(
        string contactId,
        CancellationToken cancellationToken = default);
}
