using AuthClient.Services.Interfaces;

namespace AuthClient.Tests;

/// <summary>
/// The stand-in records every call it serves, the access-log queries included, so each test counts
/// the calls it made itself and picks them out by a user or service of its own.
/// </summary>
public class AccessLogTests : IClassFixture<StandInServer>
{
    private const string UserService = "authserver.UserService";

    private readonly StandInServer _server;

    public AccessLogTests(StandInServer server) => _server = server;

    [Fact]
    public async Task Logs_statistics_and_tops_are_computed_from_the_served_calls()
    {
        using var provider = _server.CreateClient();
        var users = StandInServer.Get<IUserRegistrationService>(provider);
        var log = StandInServer.Get<IAccessLogService>(provider);
        var user = (await users.RegisterUserAsync($"log-{Guid.NewGuid():N}", "log@example.test", "Secret#123")).User!;
        await users.GetUserAsync(user.Id);
        await users.GetUserAsync(user.Id);

        var byUser = await log.GetAccessLogsByUserAsync(user.Id);
        Assert.Equal(2, byUser.TotalCount);
        Assert.All(byUser.Logs, l => Assert.Equal(("GetUser", user.Username, UserService, true), (l.Method, l.Username, l.ServiceId, l.Success)));
        // Now 3 entries of this user (the by-user query carries its user_id); newest first, so page 2 of size 2 is the first GetUser.
        var page = await log.GetAccessLogsAsync(page: 2, pageSize: 2, userId: user.Id);
        Assert.Equal((3, "GetUser"), (page.TotalCount, Assert.Single(page.Logs).Method));
        Assert.Equal(0, (await log.GetAccessLogsAsync(startDate: DateTime.UtcNow.AddHours(1), userId: user.Id)).TotalCount);
        Assert.Equal(2, (await log.GetAccessLogsByServiceAsync(UserService, pageSize: 1000)).Logs.Count(l => l.UserId == user.Id));

        // 5 entries of this user: 2 GetUser in UserService, 3 log queries in AccessLogService.
        var statistics = (await log.GetAccessStatisticsAsync(userId: user.Id, includeHourly: true, includeDaily: true)).Statistics!;
        Assert.Equal((5, 5, 0, 1, 2, 1.0), (statistics.TotalRequests, statistics.SuccessfulRequests, statistics.FailedRequests,
            statistics.UniqueUsers, statistics.UniqueServices, statistics.SuccessRate));
        Assert.Equal(5, statistics.HourlyStats.Sum(h => h.RequestCount));
        Assert.Equal(5, statistics.DailyStats.Sum(d => d.RequestCount));
        Assert.Empty((await log.GetAccessStatisticsAsync(userId: user.Id)).Statistics!.HourlyStats);

        Assert.Equal(7, (await log.GetTopUsersByActivityAsync(limit: 1000)).Users.Single(u => u.UserId == user.Id).RequestCount);
        var services = (await log.GetTopServicesByUsageAsync(limit: 1000)).Services;
        Assert.Contains(services, s => s.ServiceId == UserService && s.UniqueUsers >= 1);
        Assert.True(services.Zip(services.Skip(1)).All(p => p.First.RequestCount >= p.Second.RequestCount));
    }

    [Fact]
    public async Task Error_statistics_count_the_one_failed_call_of_three()
    {
        using var provider = _server.CreateClient();
        var users = StandInServer.Get<IUserRegistrationService>(provider);
        var auth = StandInServer.Get<IAuthenticationService>(provider);
        var log = StandInServer.Get<IAccessLogService>(provider);
        var (username, serviceId) = ($"err-{Guid.NewGuid():N}", $"svc-{Guid.NewGuid():N}");
        await users.RegisterUserAsync(username, "err@example.test", "Secret#123");

        Assert.True((await auth.LoginAsync(username, "Secret#123", serviceId)).Success);
        Assert.True((await auth.LoginAsync(username, "Secret#123", serviceId)).Success);
        Assert.False((await auth.LoginAsync(username, "wrong", serviceId)).Success);

        var errors = (await log.GetErrorStatisticsAsync(serviceId: serviceId)).Statistics!;
        Assert.Equal(1, errors.TotalErrors);
        var type = Assert.Single(errors.ErrorTypes);
        Assert.Equal((1, 100.0), (type.Count, type.Percentage));
        Assert.Equal(1.0 / 3, Assert.Single(errors.ServiceErrors).ErrorRate, 6);
    }

    [Fact]
    public async Task Cleanup_removes_only_entries_older_than_its_cutoff()
    {
        using var provider = _server.CreateClient();
        var log = StandInServer.Get<IAccessLogService>(provider);
        var before = (await log.GetAccessLogsAsync(pageSize: 1)).TotalCount;

        // Entries can only grow old as time passes, so the cut-off is placed around them instead:
        // a day back (every entry is newer), then "now" (every entry so far is older, while the
        // cleanup call's own entry is recorded after it).
        var keepAll = await log.CleanupOldLogsAsync(daysToKeep: 1);
        Assert.Equal((true, 0), (keepAll.Success, keepAll.DeletedCount));
        var dryRun = await log.CleanupOldLogsAsync(daysToKeep: 0, dryRun: true);
        Assert.Equal((before + 2, true), (dryRun.DeletedCount, dryRun.DryRun));
        var cleaned = await log.CleanupOldLogsAsync(daysToKeep: 0);
        Assert.Equal((before + 3, false), (cleaned.DeletedCount, cleaned.DryRun));

        var left = await log.GetAccessLogsAsync();
        Assert.Equal("CleanupOldLogs", Assert.Single(left.Logs).Method);
    }
}
