/*
 * Checks ITelegramService against the in-process server, using users who are registered and linked
 * to a Telegram account through the client itself. One test follows a single account through a
 * read, a partial update and deactivation, and shows that deactivation also blocks Telegram login.
 * The other deactivates one of two accounts, then checks the list's activity filter and its
 * paging. The tests use different Telegram ids because they share one server's data.
 */
using AuthClient.Models.Profile;
using AuthClient.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using UpdateTelegramUserRequest = AuthClient.Models.Telegram.UpdateTelegramUserRequest;

namespace AuthClient.Tests;

/// <summary>
/// Telegram users through ITelegramService: get, update, deactivate and list.
/// </summary>
public class TelegramTests : IClassFixture<StandInServer>
{
    private readonly StandInServer _server;

    public TelegramTests(StandInServer server) => _server = server;

    /// <summary>A user with a linked Telegram account, made through the client.</summary>
    private static async Task<string> UserWithTelegramAsync(ServiceProvider provider, string username, long telegramId)
    {
        var userId = (await StandInServer.Get<IUserRegistrationService>(provider)
            .RegisterUserAsync(username, $"{username}@example.org", "Secret#123")).User!.Id;
        // The linked username is the user's name with a _tg suffix, which the read in the first
        // test expects back.
        var linked = await StandInServer.Get<IProfileService>(provider).AddTelegramAccountAsync(userId,
            new TelegramAccount { TelegramUserId = telegramId, Username = username + "_tg", FirstName = username });
        Assert.True(linked.Success, linked.Message);
        return userId;
    }

    [Fact]
    public async Task Telegram_user_is_read_updated_and_deactivated()
    {
        using var provider = _server.CreateClient();
        var userId = await UserWithTelegramAsync(provider, "xena", 9001);
        var telegram = StandInServer.Get<ITelegramService>(provider);

        var read = await telegram.GetTelegramUserAsync(9001, "test-service");
        Assert.True(read.Success, read.Message);
        // A freshly linked account is active and has no last login date yet.
        Assert.Equal((userId, "xena_tg", "xena", true), (read.User!.UserId, read.User.Username, read.User.FirstName, read.User.IsActive));
        Assert.Null(read.User.LastLoginDate);
        // An id that was never linked is reported as a failed result.
        Assert.False((await telegram.GetTelegramUserAsync(9999, "test-service")).Success);

        var updated = await telegram.UpdateTelegramUserAsync(
            new UpdateTelegramUserRequest { TelegramId = 9001, LastName = "Stone", IsPremium = true }, "test-service");
        Assert.True(updated.Success, updated.Message);
        read = await telegram.GetTelegramUserAsync(9001, "test-service");
        Assert.Equal(("xena", "Stone", true), (read.User!.FirstName, read.User.LastName, read.User.IsPremium));

        Assert.True((await telegram.DeactivateTelegramUserAsync(userId)).Success);
        // A deactivated account can still be read, now with IsActive false.
        Assert.False((await telegram.GetTelegramUserAsync(9001, "test-service")).User!.IsActive);
        Assert.False((await StandInServer.Get<IAuthenticationService>(provider).LoginTelegramAsync(9001, "test-service")).Success);
        // Deactivation takes a user id, not a Telegram id, and an unknown one fails.
        Assert.False((await telegram.DeactivateTelegramUserAsync("no-such-user")).Success);
    }

    [Fact]
    public async Task List_filters_by_activity_and_pages()
    {
        using var provider = _server.CreateClient();
        await UserWithTelegramAsync(provider, "yuri", 9101);
        var inactiveUser = await UserWithTelegramAsync(provider, "zoe", 9102);
        var telegram = StandInServer.Get<ITelegramService>(provider);
        await telegram.DeactivateTelegramUserAsync(inactiveUser);

        // A page size of 100 lets one page hold every account these tests create.
        var all = await telegram.ListTelegramUsersAsync(pageSize: 100);
        var active = await telegram.ListTelegramUsersAsync(isActive: true, pageSize: 100);
        var inactive = await telegram.ListTelegramUsersAsync(isActive: false, pageSize: 100);
        Assert.True(all.Success, all.Message);
        // Active plus inactive equals the unfiltered total, so no account falls outside both
        // filters.
        Assert.Equal(all.TotalCount, active.TotalCount + inactive.TotalCount);
        Assert.Contains(9101, active.Users.Select(u => u.TelegramId));
        Assert.DoesNotContain(9102, active.Users.Select(u => u.TelegramId));
        Assert.Contains(9102, inactive.Users.Select(u => u.TelegramId));
        Assert.All(inactive.Users, u => Assert.False(u.IsActive));

        // With one item per page, page 2 must hold the second item of the unfiltered list, so
        // paging follows the same order as the full listing.
        var page2 = await telegram.ListTelegramUsersAsync(page: 2, pageSize: 1);
        Assert.Equal((all.TotalCount, 2, 1), (page2.TotalCount, page2.Page, page2.PageSize));
        Assert.Equal(all.Users[1].TelegramId, page2.Users.Single().TelegramId);
    }
}
