namespace AuthClient.Services.Interfaces;

using AuthClient.Models.Responses;
using AuthClient.Models.Counterparty;

/// <summary>
/// Service interface for managing counterparties (other companies) in the DORDEMEX ecosystem.
/// </summary>
public interface ICounterpartyService
{
    /// <summary>
    /// Creates a new counterparty.
    /// </summary>
    Task<CounterpartyResult> CreateCounterpartyAsync(
        string legalName,
        string tradingName,
        string legalAddress,
        string city,
        string region,
        string postalCode,
        string countryCode,
        string website,
        string jurisdiction,
        CounterpartyType counterpartyType = CounterpartyType.Client,
        string? jurisdictionSpecificData = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a counterparty by its ID.
    /// </summary>
    Task<CounterpartyResult> GetCounterpartyAsync(
        string counterpartyId,
        bool includeContacts = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing counterparty.
    /// </summary>
    Task<CounterpartyResult> UpdateCounterpartyAsync(
        string counterpartyId,
        string legalName,
        string tradingName,
        string legalAddress,
        string city,
        string region,
        string postalCode,
        string countryCode,
        string website,
        string jurisdiction,
        CounterpartyType? counterpartyType = null,
        string? jurisdictionSpecificData = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Activates a counterparty.
    /// </summary>
    Task<OperationResult> ActivateCounterpartyAsync(
        string counterpartyId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deactivates a counterparty.
    /// </summary>
    Task<OperationResult> DeactivateCounterpartyAsync(
        string counterpartyId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a counterparty.
    /// </summary>
    Task<OperationResult> DeleteCounterpartyAsync(
        string counterpartyId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists counterparties with optional filtering.
    /// </summary>
    Task<CounterpartiesListResult> ListCounterpartiesAsync(
        int page = 1,
        int pageSize = 50,
        bool activeOnly = true,
        string? jurisdiction = null,
        string? countryCode = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Searches counterparties by text.
    /// </summary>
    Task<CounterpartiesListResult> SearchCounterpartiesAsync(
        string searchTerm,
        int page = 1,
        int pageSize = 50,
        bool activeOnly = true,
        string? jurisdiction = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets counterparties by jurisdiction.
    /// </summary>
    Task<CounterpartiesListResult> GetCounterpartiesByJurisdictionAsync(
        string jurisdiction,
        int page = 1,
        int pageSize = 50,
        bool activeOnly = true,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets counterparty jurisdiction data.
    /// </summary>
    Task<JurisdictionDataResult> GetCounterpartyJurisdictionDataAsync(
        string counterpartyId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates counterparty jurisdiction data.
    /// </summary>
    Task<JurisdictionDataResult> UpdateCounterpartyJurisdictionDataAsync(
        string counterpartyId,
        string taxId,
        string registrationNumber,
        string vatNumber,
        string legalForm,
        string regulatoryAuthority,
        string licenseNumber,
        DateTime? registrationDate = null,
        string? additionalData = null,
        CancellationToken cancellationToken = default);
}
