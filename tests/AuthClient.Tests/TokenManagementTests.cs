/*
 * Drives ITokenManagementService against the in-process server and checks each effect through
 * ITokenValidationService or a new listing. Tokens come from real logins with one shared password,
 * except in the cleanup test, which writes an expired record directly into the server's Store. The
 * tests cover paging and revoking a single token, revoking all tokens of one user or one service,
 * cleanup with and without a dry run, and statistics. Counts are taken per user, per service or
 * against an earlier snapshot, because the shared server keeps tokens from the other tests.
 */
using AuthClient.Services.Interfaces;
using AuthServer;
using Microsoft.Extensions.DependencyInjection;

namespace AuthClient.Tests;

/// <summary>
/// Active tokens, revocation, cleanup and statistics through ITokenManagementService.
/// </summary>
public class TokenManagementTests : IClassFixture<StandInServer>
{
    private const string Password = "Secret#123";
    private readonly StandInServer _server;

    public TokenManagementTests(StandInServer server) => _server = server;

    /// <summary>
    /// Each login creates a new token record, and only its access token is returned.
    /// </summary>
    private static async Task<string> LoginAsync(ServiceProvider provider, string username) =>
        (await StandInServer.Get<IAuthenticationService>(provider).LoginAsync(username, Password, "test-service")).Tokens!.AccessToken;

    /// <summary>
    /// True while the server still accepts the access token for test-service.
    /// </summary>
    private static async Task<bool> IsValidAsync(ServiceProvider provider, string accessToken) =>
        (await StandInServer.Get<ITokenValidationService>(provider).ValidateTokenAsync(accessToken, "test-service")).IsValid;

    [Fact]
    public async Task Active_tokens_are_paged_and_a_revoked_one_is_refused()
    {
        using var provider = _server.CreateClient();
        var userId = await StandInServer.RegisterUserAsync(provider, "lena");
        var tokens = StandInServer.Get<ITokenManagementService>(provider);
        var firstAccess = await LoginAsync(provider, "lena");
        // Read while the user has exactly one token, so this id belongs to firstAccess.
        var firstId = (await tokens.GetUserActiveTokensAsync(userId)).Tokens.Single().TokenId;
        var secondAccess = await LoginAsync(provider, "lena");

        var page1 = await tokens.GetUserActiveTokensAsync(userId, page: 1, pageSize: 1);
        var page2 = await tokens.GetUserActiveTokensAsync(userId, page: 2, pageSize: 1);
        Assert.True(page1.Success, page1.Message);
        // Both pages report the full count of 2, while each holds one different token.
        Assert.Equal((2, 2), (page1.TotalCount, page2.TotalCount));
        Assert.Equal(userId, page1.Tokens.Single().UserId);
        Assert.NotEqual(page1.Tokens.Single().TokenId, page2.Tokens.Single().TokenId);

        var revoked = await tokens.RevokeTokenAsync(firstId, "lost device");
        Assert.True(revoked.Success, revoked.Message);
        // Revoking by token id invalidates only that login's access token; the second login keeps
        // working.
        Assert.False(await IsValidAsync(provider, firstAccess));
        Assert.True(await IsValidAsync(provider, secondAccess));
        Assert.Equal(1, (await tokens.GetUserActiveTokensAsync(userId)).TotalCount);
        // An unknown token id yields the REVOKE_FAILED error code.
        Assert.Equal("REVOKE_FAILED", (await tokens.RevokeTokenAsync("no-such-token", "test")).ErrorCode);
    }

    [Fact]
    public async Task Revoking_a_users_tokens_ends_all_of_them_and_only_theirs()
    {
        using var provider = _server.CreateClient();
        var userId = await StandInServer.RegisterUserAsync(provider, "mike");
        // A second user shows how far a per-user revocation reaches.
        await StandInServer.RegisterUserAsync(provider, "nina");
        var mikeTokens = new[] { await LoginAsync(provider, "mike"), await LoginAsync(provider, "mike") };
        var ninaToken = await LoginAsync(provider, "nina");
        var tokens = StandInServer.Get<ITokenManagementService>(provider);

        var result = await tokens.RevokeUserTokensAsync(userId, "password reset");
        Assert.True(result.Success, result.Message);
        // RevokedCount covers exactly this user's two tokens and none of the other user's.
        Assert.Equal(2, result.RevokedCount);
        Assert.Equal(0, (await tokens.GetUserActiveTokensAsync(userId)).TotalCount);
        foreach (var access in mikeTokens)
        {
            Assert.False(await IsValidAsync(provider, access));
        }
        Assert.True(await IsValidAsync(provider, ninaToken));
    }

    [Fact]
    public async Task A_services_own_tokens_are_listed_and_revoked()
    {
        using var admin = _server.CreateClient();
        var (service, credentials) = await RegisteredService.CreateAsync(admin, "reports");
        using var asService = _server.CreateClient(options => RegisteredService.SignInAs(options, service, credentials));
        // Fetching a service token creates the one token that the listing below finds.
        await StandInServer.Get<IServiceToServiceAuthenticationService>(asService).GetServiceTokenAsync();
        var tokens = StandInServer.Get<ITokenManagementService>(admin);

        Assert.Equal(service.Id, Assert.Single((await tokens.GetServiceActiveTokensAsync(service.Id)).Tokens).ServiceId);
        // Revoking by service id reports one token revoked and leaves none active.
        Assert.Equal(1, (await tokens.RevokeServiceTokensAsync(service.Id, "rotated")).RevokedCount);
        Assert.Equal(0, (await tokens.GetServiceActiveTokensAsync(service.Id)).TotalCount);
    }

    [Fact]
    public async Task Cleanup_counts_on_a_dry_run_and_deletes_otherwise()
    {
        using var provider = _server.CreateClient();
        await StandInServer.RegisterUserAsync(provider, "olga");
        var liveAccess = await LoginAsync(provider, "olga");
        // A token that expired days ago cannot come from a call (tokens are issued for the future
        // and the client asks for at least one day), so the test puts one into the stand-in's store.
        var store = _server.App.Services.GetRequiredService<Store>();
        // Times are Unix seconds with 86400 per day: this record expired three days ago and was
        // created four days ago.
        var old = new TokenRecord { TokenId = Store.NewId(), AccessToken = "old", RefreshToken = "old-refresh", ExpiresAt = Store.Now() - 3 * 86400, CreateDate = Store.Now() - 4 * 86400 };
        store.Tokens[old.TokenId] = old;
        var tokens = StandInServer.Get<ITokenManagementService>(provider);
        var validation = StandInServer.Get<ITokenValidationService>(provider);

        // With daysOld 2 the four-day-old, three-day-expired record is counted (1); with daysOld 5
        // it falls short of the cutoff and nothing is counted.
        var dryRun = await tokens.CleanupExpiredTokensAsync(daysOld: 2, dryRun: true);
        Assert.True(dryRun.Success, dryRun.Message);
        Assert.Equal((1, true), (dryRun.DeletedCount, dryRun.DryRun));
        // A dry run only counts: the record can still be read by id afterwards.
        Assert.True((await validation.GetTokenInfoAsync(old.TokenId)).Success);
        Assert.Equal(0, (await tokens.CleanupExpiredTokensAsync(daysOld: 5, dryRun: true)).DeletedCount);

        // A real run deletes that record and leaves the live login valid.
        Assert.Equal(1, (await tokens.CleanupExpiredTokensAsync(daysOld: 2)).DeletedCount);
        Assert.False((await validation.GetTokenInfoAsync(old.TokenId)).Success);
        Assert.True(await IsValidAsync(provider, liveAccess));
    }

    [Fact]
    public async Task Statistics_count_the_stored_tokens_in_the_date_range()
    {
        using var provider = _server.CreateClient();
        await StandInServer.RegisterUserAsync(provider, "pavel");
        var tokens = StandInServer.Get<ITokenManagementService>(provider);
        // Snapshot taken before the logins, since the shared server already holds tokens from
        // other tests.
        var before = (await tokens.GetTokenStatisticsAsync()).Statistics!;

        var access = await LoginAsync(provider, "pavel");
        await LoginAsync(provider, "pavel");
        // Logging out one of the two new sessions revokes its token: total +2, active +1, revoked
        // +1, expired unchanged.
        await StandInServer.Get<IAuthenticationService>(provider).LogoutAsync(access);

        var after = await tokens.GetTokenStatisticsAsync();
        Assert.True(after.Success, after.Message);
        var stats = after.Statistics!;
        Assert.Equal((before.TotalTokens + 2, before.ActiveTokens + 1, before.RevokedTokens + 1, before.ExpiredTokens),
            (stats.TotalTokens, stats.ActiveTokens, stats.RevokedTokens, stats.ExpiredTokens));
        // A start date an hour ahead excludes every stored token.
        Assert.Equal(0, (await tokens.GetTokenStatisticsAsync(startDate: DateTime.UtcNow.AddHours(1))).Statistics!.TotalTokens);
        // A window from an hour back to an hour ahead must give the same total as the unbounded
        // query.
        Assert.Equal(stats.TotalTokens, (await tokens.GetTokenStatisticsAsync(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1))).Statistics!.TotalTokens);
    }
}
