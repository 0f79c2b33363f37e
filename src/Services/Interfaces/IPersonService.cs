namespace AuthClient.Services.Interfaces;

using AuthClient.Models.Responses;
using AuthClient.Models.Person;

/// <summary>
/// Service interface for managing persons in the DORDEMEX ecosystem.
/// </summary>
public interface IPersonService
{
    /// <summary>
    /// Creates a new person.
    /// </summary>
    Task<PersonResult> CreatePersonAsync(
        string firstName,
        string lastName,
        string? middleName = null,
        DateTime? birthDate = null,
        Gender? gender = null,
        string? email = null,
        string? phone = null,
        string? userId = null,
        PersonType personType = PersonType.Human,
        string? notes = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a person by its ID.
    /// </summary>
    Task<PersonResult> GetPersonAsync(
        string personId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a person by user ID.
    /// </summary>
    Task<PersonResult> GetPersonByUserIdAsync(
        string userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing person.
    /// </summary>
    Task<PersonResult> UpdatePersonAsync(
        string personId,
        string? firstName = null,
        string? lastName = null,
        string? middleName = null,
        DateTime? birthDate = null,
        Gender? gender = null,
        string? email = null,
        string? phone = null,
        string? notes = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a person.
    /// </summary>
    Task<OperationResult> DeletePersonAsync(
        string personId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists persons with optional filtering.
    /// </summary>
    Task<PersonsListResult> ListPersonsAsync(
        int page = 1,
        int pageSize = 50,
        string? searchText = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Searches persons by text.
    /// </summary>
    Task<PersonsListResult> SearchPersonsAsync(
        string searchTerm,
        CancellationToken cancellationToken = default);
}
