// Stand-in for the authorization server: PersonService, in memory.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class PersonServiceImpl : PersonService.PersonServiceBase
{
    private readonly Store _store;

    public PersonServiceImpl(Store store)
    {
        _store = store;
    }

    public override Task<PersonResponse> CreatePerson(CreatePersonRequest request, ServerCallContext context)
    {
        // user_id "" = not linked; a linked user must exist and may back one person only.
        if (request.UserId != "" && !_store.Users.ContainsKey(request.UserId))
            return Task.FromResult(new PersonResponse { Success = false, Message = $"User {request.UserId} not found" });
        if (request.UserId != "" && _store.Persons.Values.Any(p => p.UserId == request.UserId))
            return Task.FromResult(new PersonResponse { Success = false, Message = $"User {request.UserId} already has a person" });

        var person = new PersonDto
        {
            Id = Store.NewId(),
            FirstName = request.FirstName,
            LastName = request.LastName,
            MiddleName = request.MiddleName,
            BirthDate = request.BirthDate,
            Gender = request.Gender,
            Email = request.Email,
            Phone = request.Phone,
            UserId = request.UserId,
            PersonType = request.PersonType,
            Notes = request.Notes,
            IsActive = true,
            CreateDate = Store.Now()
        };
        _store.Persons[person.Id] = person;
        return Task.FromResult(new PersonResponse { Success = true, Message = "Person created", Person = person });
    }

    public override Task<PersonResponse> GetPerson(GetPersonRequest request, ServerCallContext context) =>
        Task.FromResult(_store.Persons.TryGetValue(request.PersonId, out var person)
            ? new PersonResponse { Success = true, Message = "Person found", Person = person }
            : NotFound(request.PersonId));

    public override Task<PersonResponse> GetPersonByUserId(GetPersonByUserIdRequest request, ServerCallContext context)
    {
        var person = request.UserId == "" ? null : _store.Persons.Values.FirstOrDefault(p => p.UserId == request.UserId);
        return Task.FromResult(person != null
            ? new PersonResponse { Success = true, Message = "Person found", Person = person }
            : new PersonResponse { Success = false, Message = $"No person for user {request.UserId}" });
    }

    public override Task<PersonResponse> UpdatePerson(UpdatePersonRequest request, ServerCallContext context)
    {
        if (!_store.Persons.TryGetValue(request.PersonId, out var person))
            return Task.FromResult(NotFound(request.PersonId));

        // "" strings, birth_date 0 and gender -1 leave the value unchanged.
        if (request.FirstName != "") person.FirstName = request.FirstName;
        if (request.LastName != "") person.LastName = request.LastName;
        if (request.MiddleName != "") person.MiddleName = request.MiddleName;
        if (request.BirthDate > 0) person.BirthDate = request.BirthDate;
        if (request.Gender >= 0) person.Gender = request.Gender;
        if (request.Email != "") person.Email = request.Email;
        if (request.Phone != "") person.Phone = request.Phone;
        if (request.Notes != "") person.Notes = request.Notes;
        person.ModifyDate = Store.Now();
        return Task.FromResult(new PersonResponse { Success = true, Message = "Person updated", Person = person });
    }

    public override Task<DeletePersonResponse> DeletePerson(DeletePersonRequest request, ServerCallContext context) =>
        Task.FromResult(_store.Persons.TryRemove(request.PersonId, out _)
            ? new DeletePersonResponse { Success = true, Message = "Person deleted" }
            : new DeletePersonResponse { Success = false, Message = $"Person {request.PersonId} not found" });

    public override Task<ListPersonsResponse> ListPersons(ListPersonsRequest request, ServerCallContext context)
    {
        var matches = Matching(request.SearchText);
        var response = new ListPersonsResponse { TotalCount = matches.Count, Page = request.Page, PageSize = request.PageSize };
        response.Persons.AddRange(Store.Page(matches, request.Page, request.PageSize));
        return Task.FromResult(response);
    }

    public override Task<ListPersonsResponse> SearchPersons(SearchPersonsRequest request, ServerCallContext context)
    {
        var matches = Matching(request.SearchTerm);
        var response = new ListPersonsResponse { TotalCount = matches.Count, Page = 1, PageSize = matches.Count };
        response.Persons.AddRange(matches);
        return Task.FromResult(response);
    }

    /// <summary>
    /// Persons whose first, middle or last name, email or phone contains the text (any case; "" = all),
    /// ordered by last and first name.
    /// </summary>
    private List<PersonDto> Matching(string text) =>
        _store.Persons.Values
            .Where(p => text == "" || new[] { p.FirstName, p.MiddleName, p.LastName, p.Email, p.Phone }
                .Any(field => field.Contains(text, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(p => p.LastName).ThenBy(p => p.FirstName).ThenBy(p => p.Id)
            .ToList();

    private static PersonResponse NotFound(string personId) =>
        new() { Success = false, Message = $"Person {personId} not found" };
}
