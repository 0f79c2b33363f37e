/*
 * Exercises the counterparty contact client against a StandInServer fixture that all tests in the
 * class share. Each test builds its own client provider, resolves ICounterpartyContactService from
 * it, and drives create, read, update, primary-flag, outdated, delete, listing and migration
 * calls, checking each reply. Fresh Guid ids for counterparty, organization and department keep
 * each test's stored contacts apart from other tests on the same server. The last test uses a
 * client whose first reply to one operation is dropped, and checks that the create is stored once
 * and not repeated.
 */
using AuthClient.Services.Interfaces;

namespace AuthClient.Tests;

public class CounterpartyContactTests : IClassFixture<StandInServer>
{
    private readonly StandInServer _server;

    public CounterpartyContactTests(StandInServer server) => _server = server;

    [Fact]
    public async Task Create_get_update_primary_outdated_delete()
    {
        // The provider is disposed when the test ends, and the service is resolved from it, so the
        // service must not be used past this using scope.
        using var provider = _server.CreateClient();
        var contacts = StandInServer.Get<ICounterpartyContactService>(provider);
        // A new counterparty id for each run keeps the primary-contact lookups below from seeing
        // contacts that other tests created.
        var counterpartyId = Guid.NewGuid().ToString();

        // The int after the counterparty id is what comes back as Type in the assertion below, and
        // this first contact starts as the primary one.
        var ivan = (await contacts.CreateCounterpartyContactAsync(counterpartyId, 1, "org-1", "Ivan Petrov", title: "CFO", isPrimary: true)).Contact!;
        var anna = (await contacts.CreateCounterpartyContactAsync(counterpartyId, 2, "org-1", "Anna Smirnova")).Contact!;
        var got = (await contacts.GetCounterpartyContactAsync(ivan.Id)).Contact!;
        Assert.Equal(("Ivan Petrov", "CFO", 1, true), (got.Name, got.Title, got.Type, got.IsPrimary));

        // Making one contact primary (by update or by SetPrimary) takes it from the other.
        var updated = (await contacts.UpdateCounterpartyContactAsync(anna.Id, title: "CEO", isPrimary: true)).Contact!;
        Assert.Equal(("Anna Smirnova", "CEO"), (updated.Name, updated.Title));
        Assert.Equal(anna.Id, (await contacts.GetPrimaryContactAsync(counterpartyId)).Contact!.Id);
        Assert.False((await contacts.GetCounterpartyContactAsync(ivan.Id)).Contact!.IsPrimary);
        // SetPrimary hands the flag back to the first contact, and the next lookup finds that
        // contact again.
        Assert.True((await contacts.SetPrimaryContactAsync(ivan.Id)).Success);
        Assert.Equal(ivan.Id, (await contacts.GetPrimaryContactAsync(counterpartyId)).Contact!.Id);
        // An update that leaves the flags out keeps them.
        await contacts.UpdateCounterpartyContactAsync(ivan.Id, title: "CFO and COO");
        Assert.Equal(ivan.Id, (await contacts.GetPrimaryContactAsync(counterpartyId)).Contact!.Id);
        // A counterparty with no contacts has no primary one, which comes back as an unsuccessful
        // reply and not as an exception.
        Assert.False((await contacts.GetPrimaryContactAsync(Guid.NewGuid().ToString())).Success);

        // The organization that marks a contact outdated need not be the one that created it: this
        // contact was created under org-1 and is marked by org-2.
        var outdated = (await contacts.MarkAsOutdatedAsync(anna.Id, "org-2", "left the company")).Contact!;
        Assert.Equal((true, "left the company", "org-2"), (outdated.IsMarkedAsOutdated, outdated.OutdatedReason, outdated.MarkedByOrganizationId));

        Assert.True((await contacts.DeleteCounterpartyContactAsync(anna.Id)).Success);
        Assert.False((await contacts.GetCounterpartyContactAsync(anna.Id)).Success);
        // A second delete of the same id fails, so deleting a missing contact is not reported as
        // success.
        Assert.False((await contacts.DeleteCounterpartyContactAsync(anna.Id)).Success);
    }

    [Fact]
    public async Task Lists_and_migration_to_a_person()
    {
        using var provider = _server.CreateClient();
        var contacts = StandInServer.Get<ICounterpartyContactService>(provider);
        var (counterpartyId, organizationId, departmentId) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
        var ivan = (await contacts.CreateCounterpartyContactAsync(counterpartyId, 1, organizationId, "Ivan Petrov", departmentId: departmentId)).Contact!;
        var oleg = (await contacts.CreateCounterpartyContactAsync(counterpartyId, 1, organizationId, "Oleg Sidorov")).Contact!;
        // This contact belongs to another counterparty in the same organization, so the
        // organization query counts it (3) and the counterparty queries do not (2).
        await contacts.CreateCounterpartyContactAsync(Guid.NewGuid().ToString(), 1, organizationId, "Olga Ivanova");

        // The counterparty has two contacts and each page holds one, so page 2 holds one contact
        // while TotalCount still counts both.
        var page = await contacts.ListCounterpartyContactsAsync(page: 2, pageSize: 1, counterpartyId: counterpartyId);
        Assert.Equal((2, 1), (page.TotalCount, page.Contacts.Count));
        Assert.Equal(2, (await contacts.GetByCounterpartyIdAsync(counterpartyId)).TotalCount);
        Assert.Equal(3, (await contacts.GetByOrganizationIdAsync(organizationId)).Contacts.Count);
        Assert.Equal(ivan.Id, Assert.Single((await contacts.GetByDepartmentIdAsync(departmentId)).Contacts).Id);

        // A contact is listed as migrateable until it is linked to a person; after
        // MigrateToPersonAsync it drops out of that list, while an unmigrated contact of the same
        // counterparty stays in.
        Assert.Contains((await contacts.GetMigrateableContactsAsync()).Contacts, c => c.Id == ivan.Id);
        var personId = Guid.NewGuid().ToString();
        var migrated = await contacts.MigrateToPersonAsync(ivan.Id, personId);
        Assert.Equal(personId, migrated.Contact!.PersonId);
        var migrateable = (await contacts.GetMigrateableContactsAsync()).Contacts.Select(c => c.Id).ToList();
        Assert.DoesNotContain(ivan.Id, migrateable);
        Assert.Contains(oleg.Id, migrateable);
        // The person is then found under the given id, and the test expects its first and last
        // name to be taken from the contact's single name string.
        var person = (await StandInServer.Get<IPersonService>(provider).GetPersonAsync(personId)).Person!;
        Assert.Equal(("Ivan", "Petrov"), (person.FirstName, person.LastName));
    }

    [Fact]
    public async Task A_create_whose_reply_is_lost_is_not_sent_again()
    {
        // calls receives a counter for the CreateCounterpartyContact operation, and the first
        // reply to it is lost, so the client sees the create fail.
        using var provider = _server.CreateClientLosingFirstReply("CreateCounterpartyContact", out var calls);
        var contacts = StandInServer.Get<ICounterpartyContactService>(provider);
        var counterpartyId = Guid.NewGuid().ToString();

        // ThrowsAnyAsync accepts any exception type, because the exact failure raised for a lost
        // reply is not pinned down here.
        await Assert.ThrowsAnyAsync<Exception>(() => contacts.CreateCounterpartyContactAsync(counterpartyId, 1, "org-1", "Lost Reply"));
        Assert.Equal(1, calls.Value);
        // One request reached the server and one contact is stored, so the client did not resend
        // the create and make a duplicate.
        Assert.Equal(1, (await contacts.GetByCounterpartyIdAsync(counterpartyId)).TotalCount);
    }
}
