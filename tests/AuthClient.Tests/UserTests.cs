/*
 * Drives user registration, lookup, listing, update, activation, profile and Telegram-account
 * calls through clients from the StandInServer fixture. It checks both what each call returns and
 * what later reads see. Every test opens its own client with CreateClient, resolves services from
 * it with StandInServer.Get, and disposes it when the test ends. All tests in the class share one
 * fixture instance, so each test registers users under names of its own. That keeps duplicate-name
 * checks and searches in one test from colliding with users created by another.
 */
using AuthClient.Models.Profile;
using AuthClient.Services.Interfaces;

namespace AuthClient.Tests;

/// <summary>
/// User accounts (IUserRegistrationService) and profiles with linked Telegram accounts
/// (IProfileService).
/// </summary>
public class UserTests : IClassFixture<StandInServer>
{
    private readonly StandInServer _server;

    public UserTests(StandInServer server) => _server = server;

    [Fact]
    public async Task Registered_user_is_found_by_id_and_by_name()
    {
        using var provider = _server.CreateClient();
        var users = StandInServer.Get<IUserRegistrationService>(provider);

        var registered = await users.RegisterUserAsync("henry", "henry@example.org", "Secret#123");
        Assert.True(registered.Success, registered.Message);
        // The same username with a different email is still refused, so uniqueness is checked on
        // the username.
        Assert.False((await users.RegisterUserAsync("henry", "other@example.org", "Secret#123")).Success);

        var byId = await users.GetUserAsync(registered.User!.Id);
        Assert.True(byId.Success, byId.Message);
        // A newly registered user comes back active without any separate activation call.
        Assert.Equal(("henry", "henry@example.org", true), (byId.User!.Username, byId.User.Email, byId.User.IsActive));
        Assert.Equal(registered.User.Id, (await users.GetUserByUsernameAsync("henry")).User!.Id);
        // An unknown id gives a failed result carrying the USER_NOT_FOUND error code rather than
        // an exception.
        Assert.Equal("USER_NOT_FOUND", (await users.GetUserAsync("no-such-id")).ErrorCode);
    }

    [Fact]
    public async Task List_pages_through_the_users_matching_the_search()
    {
        using var provider = _server.CreateClient();
        var users = StandInServer.Get<IUserRegistrationService>(provider);
        // "other" is registered only so the search has a user it must leave out.
        foreach (var name in new[] { "lst-b", "lst-a", "lst-c", "other" })
        {
            await users.RegisterUserAsync(name, $"{name}@example.org", "Secret#123");
        }

        // The search "LST-" matches names stored as "lst-…", so matching ignores case. Results are
        // ordered by username even though lst-b was registered first: page 1 of size 2 is lst-a,
        // lst-b, while TotalCount is 3, counting every match rather than the page.
        var first = await users.ListUsersAsync(page: 1, pageSize: 2, search: "LST-");
        Assert.True(first.Success, first.Message);
        Assert.Equal(3, first.TotalCount);
        Assert.Equal(new[] { "lst-a", "lst-b" }, first.Users.Select(u => u.Username));
        var second = await users.ListUsersAsync(page: 2, pageSize: 2, search: "lst-");
        // Page 2 of size 2 holds the one remaining match out of three.
        Assert.Equal(new[] { "lst-c" }, second.Users.Select(u => u.Username));
    }

    [Fact]
    public async Task Update_deactivate_and_activate_are_visible()
    {
        using var provider = _server.CreateClient();
        var users = StandInServer.Get<IUserRegistrationService>(provider);
        var auth = StandInServer.Get<IAuthenticationService>(provider);
        var userId = (await users.RegisterUserAsync("ivan", "ivan@example.org", "Secret#123")).User!.Id;

        // Only the email is passed, and the username must come back unchanged.
        var updated = await users.UpdateUserAsync(userId, email: "ivan@new.example.org");
        Assert.True(updated.Success, updated.Message);
        Assert.Equal(("ivan", "ivan@new.example.org"), (updated.User!.Username, updated.User.Email));
        // Reading back through GetUserAsync shows the change was stored, not only echoed in the
        // update reply.
        Assert.Equal("ivan@new.example.org", (await users.GetUserAsync(userId)).User!.Email);
        Assert.False((await users.UpdateUserAsync("no-such-id", username: "x")).Success);

        Assert.True((await users.DeactivateUserAsync(userId)).Success);
        Assert.False((await users.GetUserAsync(userId)).User!.IsActive);
        // A deactivated user cannot log in even with the right password; activating again restores
        // login.
        Assert.False((await auth.LoginAsync("ivan", "Secret#123", "test-service")).Success);
        Assert.True((await users.ActivateUserAsync(userId)).Success);
        Assert.True((await auth.LoginAsync("ivan", "Secret#123", "test-service")).Success);
        // Activating an unknown id fails instead of creating anything.
        Assert.False((await users.ActivateUserAsync("no-such-id")).Success);
    }

    [Fact]
    public async Task Profile_update_is_read_back_and_an_unknown_user_has_no_profile()
    {
        using var provider = _server.CreateClient();
        var userId = (await StandInServer.Get<IUserRegistrationService>(provider)
            .RegisterUserAsync("judy", "judy@example.org", "Secret#123")).User!.Id;
        var profiles = StandInServer.Get<IProfileService>(provider);
        // A freshly registered user already has a profile, but its Person part stays null until an
        // update sets it.
        Assert.Null((await profiles.GetProfileAsync(userId)).Profile!.Person);

        // Null strings are part of the input: they must travel as empty strings.
        // A plain date stays that calendar day, though the tests run ahead of UTC (test.runsettings).
        var birthDate = new DateTime(1990, 5, 17);
        var updated = await profiles.UpdateProfileAsync(userId,
            new PersonProfile { FirstName = "Judy", LastName = null, BirthDate = birthDate, Gender = Gender.Female });
        Assert.True(updated.Success, updated.Message);

        var read = await profiles.GetProfileAsync(userId);
        Assert.Equal(("judy", "judy@example.org"), (read.Profile!.Username, read.Profile.Email));
        var person = read.Profile.Person!;
        // LastName was sent as null and is read back as an empty string. Username and Email come
        // from the account, not from the profile update.
        Assert.Equal(("Judy", "", birthDate, Gender.Female), (person.FirstName, person.LastName, person.BirthDate, person.Gender));

        var unknown = await profiles.GetProfileAsync("no-such-user");
        // For an unknown user the call fails and carries no profile at all.
        Assert.False(unknown.Success);
        Assert.Null(unknown.Profile);
    }

    [Fact]
    public async Task Linked_Telegram_accounts_are_listed_and_the_main_one_can_change()
    {
        using var provider = _server.CreateClient();
        var userId = (await StandInServer.Get<IUserRegistrationService>(provider)
            .RegisterUserAsync("kate", "kate@example.org", "Secret#123")).User!.Id;
        var profiles = StandInServer.Get<IProfileService>(provider);

        // The first account linked to a user becomes the main one.
        Assert.True((await profiles.AddTelegramAccountAsync(userId, new TelegramAccount { TelegramUserId = 8001, Username = "kate_tg" })).Success);
        Assert.True((await profiles.AddTelegramAccountAsync(userId, new TelegramAccount { TelegramUserId = 8002 })).Success);
        // Linking the same TelegramUserId again fails, as does linking to an unknown user.
        Assert.False((await profiles.AddTelegramAccountAsync(userId, new TelegramAccount { TelegramUserId = 8002 })).Success);
        Assert.False((await profiles.AddTelegramAccountAsync("no-such-user", new TelegramAccount { TelegramUserId = 8003 })).Success);

        var accounts = (await profiles.GetProfileAsync(userId)).Profile!.TelegramAccounts;
        var first = accounts.Single(a => a.TelegramUserId == 8001);
        var second = accounts.Single(a => a.TelegramUserId == 8002);
        // The first account keeps its username, is Active and is main; the second one is not main.
        Assert.Equal(("kate_tg", true, TelegramAccountStatus.Active), (first.Username, first.IsMain, first.Status));
        Assert.False(second.IsMain);

        Assert.True((await profiles.SetMainTelegramAccountAsync(userId, second.Id)).Success);
        accounts = (await profiles.GetProfileAsync(userId)).Profile!.TelegramAccounts;
        // Single(a => a.IsMain) proves exactly one main account remains after the switch.
        Assert.Equal(second.Id, accounts.Single(a => a.IsMain).Id);
        // An account id that does not belong to the user is refused.
        Assert.False((await profiles.SetMainTelegramAccountAsync(userId, "no-such-account")).Success);
    }
}
