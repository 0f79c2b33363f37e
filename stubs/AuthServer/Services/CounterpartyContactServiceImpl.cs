// Stand-in for the authorization server: CounterpartyContactService, in memory.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class CounterpartyContactServiceImpl : CounterpartyContactService.CounterpartyContactServiceBase
{
    private readonly Store _store;

    public CounterpartyContactServiceImpl(Store store)
    {
        _store = store;
    }

    public override Task<CounterpartyContactResponse> CreateCounterpartyContact(CreateCounterpartyContactRequest request, ServerCallContext context)
    {
        if (string.IsNullOrWhiteSpace(request.CounterpartyId) || string.IsNullOrWhiteSpace(request.Name))
        {
            return Task.FromResult(new CounterpartyContactResponse { Success = false, Message = "Counterparty id and name are required" });
        }

        var contact = new CounterpartyContactDto
        {
            Id = Store.NewId(),
            CounterpartyId = request.CounterpartyId,
            Type = request.Type,
            OrganizationId = request.OrganizationId,
            Name = request.Name,
            DepartmentId = request.DepartmentId,
            EmployeeContactId = request.EmployeeContactId,
            PersonId = request.PersonId,
            Title = request.Title,
            Address = request.Address,
            IsPrimary = request.IsPrimary,
            Responsibility = request.Responsibility,
            Languages = request.Languages,
            TimeZone = request.TimeZone,
            AdditionalInfo = request.AdditionalInfo,
            Notes = request.Notes,
            LastContactDate = request.LastContactDate,
            DisplayOrder = request.DisplayOrder
        };
        _store.CounterpartyContacts[contact.Id] = contact;
        if (contact.IsPrimary)
        {
            MakeOnlyPrimary(contact);
        }
        return Task.FromResult(Found(contact, "Contact created"));
    }

    public override Task<CounterpartyContactResponse> GetCounterpartyContact(GetCounterpartyContactRequest request, ServerCallContext context) =>
        Task.FromResult(_store.CounterpartyContacts.TryGetValue(request.Id, out var contact)
            ? Found(contact, "Contact found")
            : NotFound(request.Id));

    public override Task<CounterpartyContactResponse> UpdateCounterpartyContact(UpdateCounterpartyContactRequest request, ServerCallContext context)
    {
        if (!_store.CounterpartyContacts.TryGetValue(request.Id, out var contact))
        {
            return Task.FromResult(NotFound(request.Id));
        }

        // Non-empty strings replace the stored values; flags, order and date replace them when
        // set.
        contact.Name = Keep(contact.Name, request.Name);
        contact.DepartmentId = Keep(contact.DepartmentId, request.DepartmentId);
        contact.EmployeeContactId = Keep(contact.EmployeeContactId, request.EmployeeContactId);
        contact.PersonId = Keep(contact.PersonId, request.PersonId);
        contact.Title = Keep(contact.Title, request.Title);
        contact.Address = Keep(contact.Address, request.Address);
        contact.Responsibility = Keep(contact.Responsibility, request.Responsibility);
        contact.Languages = Keep(contact.Languages, request.Languages);
        contact.TimeZone = Keep(contact.TimeZone, request.TimeZone);
        contact.AdditionalInfo = Keep(contact.AdditionalInfo, request.AdditionalInfo);
        contact.Notes = Keep(contact.Notes, request.Notes);
        contact.OutdatedReason = Keep(contact.OutdatedReason, request.OutdatedReason);
        if (request.HasIsPrimary) contact.IsPrimary = request.IsPrimary;
        if (request.HasLastContactDate) contact.LastContactDate = request.LastContactDate;
        if (request.HasDisplayOrder) contact.DisplayOrder = request.DisplayOrder;
        if (request.HasIsMarkedAsOutdated) contact.IsMarkedAsOutdated = request.IsMarkedAsOutdated;
        if (contact.IsPrimary)
        {
            MakeOnlyPrimary(contact);
        }
        return Task.FromResult(Found(contact, "Contact updated"));
    }

    public override Task<CounterpartyContactOperationResponse> DeleteCounterpartyContact(DeleteCounterpartyContactRequest request, ServerCallContext context) =>
        Task.FromResult(_store.CounterpartyContacts.TryRemove(request.Id, out _)
            ? new CounterpartyContactOperationResponse { Success = true, Message = "Contact deleted" }
            : new CounterpartyContactOperationResponse { Success = false, Message = $"Contact '{request.Id}' not found" });

    public override Task<CounterpartyContactsListResponse> ListCounterpartyContacts(ListCounterpartyContactsRequest request, ServerCallContext context)
    {
        var all = Ordered(c =>
            (string.IsNullOrEmpty(request.CounterpartyId) || c.CounterpartyId == request.CounterpartyId)
            && (string.IsNullOrEmpty(request.OrganizationId) || c.OrganizationId == request.OrganizationId));
        var response = new CounterpartyContactsListResponse { TotalCount = all.Count, Page = request.Page, PageSize = request.PageSize };
        response.Contacts.AddRange(Store.Page(all, request.Page, request.PageSize));
        return Task.FromResult(response);
    }

    public override Task<CounterpartyContactsListResponse> GetByCounterpartyId(GetByCounterpartyIdRequest request, ServerCallContext context) =>
        Task.FromResult(All(Ordered(c => c.CounterpartyId == request.CounterpartyId)));

    public override Task<CounterpartyContactsListResponse> GetByOrganizationId(GetByOrganizationIdRequest request, ServerCallContext context) =>
        Task.FromResult(All(Ordered(c => c.OrganizationId == request.OrganizationId)));

    public override Task<CounterpartyContactsListResponse> GetByDepartmentId(GetCounterpartyContactsByDepartmentIdRequest request, ServerCallContext context) =>
        Task.FromResult(All(Ordered(c => c.DepartmentId == request.DepartmentId)));

    public override Task<CounterpartyContactResponse> GetPrimaryContact(GetPrimaryContactRequest request, ServerCallContext context)
    {
        var primary = _store.CounterpartyContacts.Values.FirstOrDefault(c => c.CounterpartyId == request.CounterpartyId && c.IsPrimary);
        return Task.FromResult(primary != null
            ? Found(primary, "Primary contact found")
            : new CounterpartyContactResponse { Success = false, Message = $"Counterparty '{request.CounterpartyId}' has no primary contact" });
    }

    public override Task<CounterpartyContactResponse> MarkAsOutdated(MarkAsOutdatedRequest request, ServerCallContext context)
    {
        if (!_store.CounterpartyContacts.TryGetValue(request.Id, out var contact))
        {
            return Task.FromResult(NotFound(request.Id));
        }

        contact.IsMarkedAsOutdated = true;
        contact.OutdatedReason = request.Reason;
        contact.MarkedByOrganizationId = request.MarkedByOrganizationId;
        return Task.FromResult(Found(contact, "Contact marked as outdated"));
    }

    /// <summary>
    /// Makes the contact a person in the shared Store.Persons (PersonService reads it) under the
    /// requested person id, or links it to the person already stored under that id.
    /// </summary>
    public override Task<CounterpartyContactResponse> MigrateToPerson(MigrateToPersonRequest request, ServerCallContext context)
    {
        if (!_store.CounterpartyContacts.TryGetValue(request.Id, out var contact))
        {
            return Task.FromResult(NotFound(request.Id));
        }

        var personId = string.IsNullOrEmpty(request.PersonId) ? Store.NewId() : request.PersonId;
        if (!_store.Persons.ContainsKey(personId))
        {
            var names = contact.Name.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            _store.Persons[personId] = new PersonDto
            {
                Id = personId,
                FirstName = names.ElementAtOrDefault(0) ?? "",
                LastName = names.ElementAtOrDefault(1) ?? "",
                Notes = contact.Notes,
                IsActive = true,
                CreateDate = Store.Now()
            };
        }
        contact.PersonId = personId;
        return Task.FromResult(Found(contact, "Contact migrated to person"));
    }

    public override Task<CounterpartyContactsListResponse> GetMigrateableContacts(GetMigrateableContactsRequest request, ServerCallContext context) =>
        Task.FromResult(All(Ordered(c => string.IsNullOrEmpty(c.PersonId) && !c.IsMarkedAsOutdated)));

    public override Task<CounterpartyContactResponse> SetPrimaryContact(SetPrimaryContactRequest request, ServerCallContext context)
    {
        if (!_store.CounterpartyContacts.TryGetValue(request.Id, out var contact))
        {
            return Task.FromResult(NotFound(request.Id));
        }

        contact.IsPrimary = true;
        MakeOnlyPrimary(contact);
        return Task.FromResult(Found(contact, "Primary contact set"));
    }

    /// <summary>Clears is_primary on the other contacts of the same counterparty.</summary>
    private void MakeOnlyPrimary(CounterpartyContactDto primary)
    {
        foreach (var other in _store.CounterpartyContacts.Values.Where(c => c.CounterpartyId == primary.CounterpartyId && c.Id != primary.Id))
        {
            other.IsPrimary = false;
        }
    }

    private List<CounterpartyContactDto> Ordered(Func<CounterpartyContactDto, bool> filter) =>
        _store.CounterpartyContacts.Values.Where(filter).OrderBy(c => c.DisplayOrder).ThenBy(c => c.Name).ToList();

    private static CounterpartyContactsListResponse All(List<CounterpartyContactDto> contacts)
    {
        var response = new CounterpartyContactsListResponse { TotalCount = contacts.Count, Page = 1, PageSize = contacts.Count };
        response.Contacts.AddRange(contacts);
        return response;
    }

    private static string Keep(string stored, string sent) => string.IsNullOrEmpty(sent) ? stored : sent;

    private static CounterpartyContactResponse Found(CounterpartyContactDto contact, string message) =>
        new() { Success = true, Message = message, Contact = contact };

    private static CounterpartyContactResponse NotFound(string contactId) =>
        new() { Success = false, Message = $"Contact '{contactId}' not found" };
}
