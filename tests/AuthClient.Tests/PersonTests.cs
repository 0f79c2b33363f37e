/*
 * Checks person records through IPersonService. It covers creation linked to a registered user,
 * lookup by user id, a partial update, case-insensitive search with paging, and deletion. The last
 * test checks that a create whose reply is dropped is sent only once. Each test takes its own
 * ServiceProvider from the shared StandInServer.
 */
using AuthClient.Models.Person;
using AuthClient.Services.Interfaces;

namespace AuthClient.Tests;

public class PersonTests : IClassFixture<StandInServer>
{
    private readonly StandInServer _server;

    public PersonTests(StandInServer server) => _server = server;

    [Fact]
    public async Task Person_create_get_by_user_update_list_search_delete()
    {
        using var provider = _server.CreateClient();
        var persons = StandInServer.Get<IPersonService>(provider);
        var user = await StandInServer.Get<IUserRegistrationService>(provider).RegisterUserAsync("ivanov", "i@x", "Secret#123");
        // A plain date stays that calendar day, though the tests run ahead of UTC (test.runsettings).
        var birth = new DateTime(1990, 5, 17);

        var created = await persons.CreatePersonAsync("Ivan", "Ivanov", birthDate: birth, gender: Gender.Male, userId: user.User!.Id);
        Assert.True(created.Success, created.Message);
        var got = await persons.GetPersonByUserIdAsync(user.User.Id);
        Assert.Equal((created.Person!.Id, "Ivanov", birth, Gender.Male), (got.Person!.Id, got.Person.LastName, got.Person.BirthDate, got.Person.Gender));
        // A second person for the same user id is refused, so each user links to at most one
        // person.
        Assert.False((await persons.CreatePersonAsync("Other", "Person", userId: user.User.Id)).Success);

        // An update without a gender keeps it; a given phone is set.
        await persons.UpdatePersonAsync(got.Person.Id, phone: "+7 900 111");
        got = await persons.GetPersonAsync(got.Person.Id);
        Assert.Equal(("+7 900 111", Gender.Male, "Ivan"), (got.Person!.Phone, got.Person.Gender, got.Person.FirstName));

        await persons.CreatePersonAsync("Petr", "Ivanovsky");
        await persons.CreatePersonAsync("Anna", "Smirnova", email: "anna.ivanova@x");
        // The upper-case search text matches three persons: two by last name and one by e-mail.
        // Page 2 of size 2 therefore holds a single person, and Page echoes the page requested.
        var page = await persons.ListPersonsAsync(page: 2, pageSize: 2, searchText: "IVANOV");
        Assert.Equal((3, 2, 1), (page.TotalCount, page.Page, page.Persons.Count));
        // The search also matches the phone set by the update, and it finds only that person.
        var found = await persons.SearchPersonsAsync("900 111");
        Assert.Equal(got.Person.Id, Assert.Single(found.Persons).Id);

        Assert.True((await persons.DeletePersonAsync(got.Person.Id)).Success);
        Assert.False((await persons.GetPersonAsync(got.Person.Id)).Success);
        Assert.False((await persons.DeletePersonAsync(got.Person.Id)).Success);
    }

    [Fact]
    public async Task A_create_whose_reply_is_lost_is_not_sent_again()
    {
        // The client from CreateClientLosingFirstReply drops the reply to the first CreatePerson
        // call. calls counts the requests that reached the server.
        using var provider = _server.CreateClientLosingFirstReply("CreatePerson", out var calls);
        var persons = StandInServer.Get<IPersonService>(provider);

        await Assert.ThrowsAnyAsync<Exception>(() => persons.CreatePersonAsync("Lost", "Reply"));
        // The client throws but does not resend: one call reached the server, and exactly one
        // person was stored.
        Assert.Equal(1, calls.Value);
        Assert.Single((await persons.SearchPersonsAsync("Lost")).Persons);
    }
}
