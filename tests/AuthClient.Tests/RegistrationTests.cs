/*
 * Submits registration requests as they would arrive from a messenger-based signup, then drives
 * them through status, cancel, list, approve, reject and e-mail verification. Each request is
 * keyed by a telegram id and a service id. Tests use distinct id ranges because the StandInServer
 * is shared. Approval needs an admin logged in through the same provider first. The verification
 * test reads issued tokens straight from the server's Store.
 */
using AuthClient.Models.Registration;
using AuthClient.Services.Interfaces;
using AuthServer;
using Microsoft.Extensions.DependencyInjection;

namespace AuthClient.Tests;

/// <summary>
/// Registration requests through IRegistrationService: submit, status, cancel, list, approve,
/// reject and e-mail verification.
/// </summary>
public class RegistrationTests : IClassFixture<StandInServer>
{
    private readonly StandInServer _server;

    public RegistrationTests(StandInServer server) => _server = server;

    /// <summary>
    /// Every derived field comes from the telegram id. For 1001 that is FirstName "First1001",
    /// LastName "Last1001" and PhoneNumber "+15551001", which the status check compares against.
    /// </summary>
    private static RegistrationRequest Applicant(long telegramId, string username, string? email = null) => new()
    {
        TelegramId = telegramId,
        FirstName = "First" + telegramId,
        LastName = "Last" + telegramId,
        Username = username,
        Email = email,
        Password = "Secret#123",
        PhoneNumber = "+1555" + telegramId,
        Source = RegistrationSource.Telegram
    };

    [Fact]
    public async Task Submitted_request_shows_its_status_and_can_be_cancelled_once()
    {
        using var provider = _server.CreateClient();
        var registration = StandInServer.Get<IRegistrationService>(provider);

        var submitted = await registration.SubmitRegistrationAsync(Applicant(1001, "tina"), "test-service");
        Assert.True(submitted.Success, submitted.Message);
        // A second submission with the same telegram id and service is refused while the first
        // request exists.
        Assert.False((await registration.SubmitRegistrationAsync(Applicant(1001, "tina"), "test-service")).Success);

        var status = await registration.GetRegistrationStatusAsync(1001, "test-service");
        Assert.Equal((submitted.RequestId, "First1001", "+15551001", RegistrationStatus.Pending),
            (status.Request!.Id, status.Request.FirstName, status.Request.PhoneNumber, status.Request.Status));

        Assert.True((await registration.CancelRegistrationAsync(1001, "test-service")).Success);
        // After cancelling, the request is still found with status Cancelled, and a second cancel
        // fails.
        Assert.Equal(RegistrationStatus.Cancelled, (await registration.GetRegistrationStatusAsync(1001, "test-service")).Request!.Status);
        Assert.False((await registration.CancelRegistrationAsync(1001, "test-service")).Success);
        // A telegram id with no request gives a failed status result and does not throw.
        Assert.False((await registration.GetRegistrationStatusAsync(1999, "test-service")).Success);
    }

    [Fact]
    public async Task List_filters_by_status_and_pages()
    {
        using var provider = _server.CreateClient();
        var registration = StandInServer.Get<IRegistrationService>(provider);
        var ids = new List<string>();
        foreach (var telegramId in new long[] { 2001, 2002, 2003 })
        {
            ids.Add((await registration.SubmitRegistrationAsync(Applicant(telegramId, "u" + telegramId), "test-service")).RequestId);
        }
        // Only the second request is rejected, so pending and rejected lists can be checked
        // against known ids.
        await registration.RejectRegistrationAsync(ids[1], "incomplete", "test-service");

        var all = await registration.ListRegistrationRequestsAsync("test-service", pageSize: 100);
        var pending = await registration.ListRegistrationRequestsAsync("test-service", RegistrationStatus.Pending, pageSize: 100);
        var rejected = await registration.ListRegistrationRequestsAsync("test-service", RegistrationStatus.Rejected, pageSize: 100);
        Assert.True(all.Success, all.Message);
        // The server holds requests from other tests too, so the test only checks that its own ids
        // are among all ids returned.
        Assert.Subset(all.Requests.Select(r => r.Id).ToHashSet(), ids.ToHashSet());
        Assert.All(pending.Requests, r => Assert.Equal(RegistrationStatus.Pending, r.Status));
        Assert.Contains(ids[0], pending.Requests.Select(r => r.Id));
        Assert.DoesNotContain(ids[1], pending.Requests.Select(r => r.Id));
        // The rejected list is narrowed to this test's ids before Single, since other tests may
        // leave rejected requests.
        Assert.Equal(ids[1], rejected.Requests.Single(r => ids.Contains(r.Id)).Id);
        Assert.Equal(all.TotalCount, all.Requests.Count);

        var page2 = await registration.ListRegistrationRequestsAsync("test-service", page: 2, pageSize: 1);
        Assert.Equal((all.TotalCount, 2, 1), (page2.TotalCount, page2.Page, page2.PageSize));
        // Page 2 of size 1 returns the second item of the full list. This assumes both queries
        // return the same order.
        Assert.Equal(all.Requests[1].Id, page2.Requests.Single().Id);
    }

    [Fact]
    public async Task Approval_creates_the_user_that_GetUser_then_finds()
    {
        using var provider = _server.CreateClient();
        var users = StandInServer.Get<IUserRegistrationService>(provider);
        var adminId = (await users.RegisterUserAsync("admin", "admin@example.org", "Admin#123")).User!.Id;
        await StandInServer.Get<IAuthenticationService>(provider).LoginAsync("admin", "Admin#123", "test-service");
        var registration = StandInServer.Get<IRegistrationService>(provider);
        var requestId = (await registration.SubmitRegistrationAsync(Applicant(3001, "uma", "uma@example.org"), "test-service")).RequestId;

        var approved = await registration.ApproveRegistrationAsync(
            new ApproveRegistrationRequest { RequestId = requestId, AdminComment = "welcome", FirstName = "Uma" }, "test-service");
        Assert.True(approved.Success, approved.Message);

        var user = await users.GetUserAsync(approved.CreatedUserId);
        Assert.True(user.Success, user.Message);
        Assert.Equal(("uma", "uma@example.org"), (user.User!.Username, user.User.Email));
        var request = (await registration.GetRegistrationStatusAsync(3001, "test-service")).Request!;
        Assert.Equal((RegistrationStatus.Approved, approved.CreatedUserId, "welcome", adminId),
            (request.Status, request.CreatedUserId, request.AdminComment, request.ReviewedByUserId));
        Assert.NotNull(request.ReviewedDate);
        var telegramUser = await StandInServer.Get<ITelegramService>(provider).GetTelegramUserAsync(3001, "test-service");
        Assert.Equal((approved.CreatedUserId, "Uma"), (telegramUser.User!.UserId, telegramUser.User.FirstName));
        // The password from the original request works for telegram login after approval.
        Assert.True((await StandInServer.Get<IAuthenticationService>(provider).LoginTelegramAsync(3001, "test-service", "Secret#123")).Success);

        // A request that is already approved cannot be approved again.
        Assert.False((await registration.ApproveRegistrationAsync(new ApproveRegistrationRequest { RequestId = requestId }, "test-service")).Success);
    }

    [Fact]
    public async Task Reject_records_the_decision_and_an_unknown_request_is_a_failed_result()
    {
        using var provider = _server.CreateClient();
        var registration = StandInServer.Get<IRegistrationService>(provider);
        var requestId = (await registration.SubmitRegistrationAsync(Applicant(4001, "vera"), "test-service")).RequestId;

        Assert.True((await registration.RejectRegistrationAsync(requestId, "duplicate", "test-service")).Success);
        var request = (await registration.GetRegistrationStatusAsync(4001, "test-service")).Request!;
        // A rejected request keeps the comment and a review date, and its CreatedUserId is an
        // empty string rather than null.
        Assert.Equal((RegistrationStatus.Rejected, "duplicate", ""), (request.Status, request.AdminComment, request.CreatedUserId));
        Assert.NotNull(request.ReviewedDate);

        Assert.False((await registration.RejectRegistrationAsync("no-such-request", "x", "test-service")).Success);
        // An unknown id gives a failed result with an empty CreatedUserId, not an exception.
        var unknown = await registration.ApproveRegistrationAsync(new ApproveRegistrationRequest { RequestId = "no-such-request" }, "test-service");
        Assert.False(unknown.Success);
        Assert.Equal("", unknown.CreatedUserId);
    }

    [Fact]
    public async Task Email_is_verified_only_with_the_latest_token_and_once()
    {
        using var provider = _server.CreateClient();
        var registration = StandInServer.Get<IRegistrationService>(provider);
        await registration.SubmitRegistrationAsync(Applicant(5001, "walt", "walt@example.org"), "test-service");
        // The token reaches the applicant by e-mail; the test reads the one the stand-in "sent".
        var tokens = _server.App.Services.GetRequiredService<Store>().EmailVerificationTokens;
        // The first token is captured before the resend, which replaces the stored token.
        var first = tokens["walt@example.org"];

        Assert.True((await registration.ResendEmailVerificationAsync("walt@example.org")).Success);
        // A resend for an address with no request fails.
        Assert.False((await registration.ResendEmailVerificationAsync("nobody@example.org")).Success);
        // After the resend the first token is refused, so only the latest token counts.
        Assert.False((await registration.VerifyEmailAsync("walt@example.org", first)).Success);
        var latest = tokens["walt@example.org"];
        Assert.True((await registration.VerifyEmailAsync("walt@example.org", latest)).Success);
        // A token that has already been used is refused the second time.
        Assert.False((await registration.VerifyEmailAsync("walt@example.org", latest)).Success);
    }
}
