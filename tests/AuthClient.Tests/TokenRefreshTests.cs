/*
 * Tests ITokenRefreshService and File token storage through containers built by
 * StandInServer.CreateClient. Each test registers and logs in a new user, so the client's storage
 * starts with a real token pair. Refresh is then either forced directly or left to the hosted
 * timer; the test starts and stops the hosted services itself because a plain ServiceProvider runs
 * none. The File test builds two containers on one path to show that tokens outlive the first
 * container and that logout removes the file.
 */
using AuthClient.Configuration;
using AuthClient.Services.Interfaces;
using AuthClient.TokenManagement;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace AuthClient.Tests;

/// <summary>
/// The token refresh service (on demand and on its timer, started as the host starts it) and the
/// File token storage chosen through AddAuthClient's options.
/// </summary>
public class TokenRefreshTests : IClassFixture<StandInServer>
{
    private const string Password = "Secret#123";
    private readonly StandInServer _server;

    public TokenRefreshTests(StandInServer server) => _server = server;

    /// <summary>
    /// Login through the client saves the pair into the container's ITokenStorage, which the later
    /// steps read.
    /// </summary>
    private static async Task<string> RegisterAndLoginAsync(ServiceProvider provider, string username)
    {
        await StandInServer.Get<IUserRegistrationService>(provider).RegisterUserAsync(username, $"{username}@example.org", Password);
        var login = await StandInServer.Get<IAuthenticationService>(provider).LoginAsync(username, Password, "test-service");
        Assert.True(login.Success, login.Message);
        return login.Tokens!.AccessToken;
    }

    [Fact]
    public async Task Force_refresh_replaces_the_stored_tokens()
    {
        using var provider = _server.CreateClient();
        var oldAccess = await RegisterAndLoginAsync(provider, "quinn");
        var storage = StandInServer.Get<ITokenStorage>(provider);
        var oldRefresh = (await storage.GetTokensAsync())!.RefreshToken;
        // Resolved from the root container, not through Get's new scope.
        var refresher = provider.GetRequiredService<ITokenRefreshService>();
        var raised = 0;
        refresher.TokensRefreshed += (_, _) => raised++;

        // One forced refresh raises TokensRefreshed once and writes the new pair to storage.
        var result = await refresher.ForceRefreshAsync();
        Assert.True(result.Success, result.Message);
        Assert.NotEqual(oldAccess, result.Tokens!.AccessToken);
        Assert.Equal(result.Tokens.AccessToken, (await storage.GetTokensAsync())!.AccessToken);
        Assert.Equal(1, raised);
        // The old refresh token is used up: presenting it again fails.
        Assert.False((await StandInServer.Get<IAuthenticationService>(provider).RefreshTokenAsync(oldRefresh)).Success);
    }

    [Fact]
    public async Task Hosted_refresh_service_refreshes_tokens_that_near_expiry()
    {
        // The stand-in's tokens live an hour; a two-hour refresh window makes them near expiry, and a
        // short check interval keeps the test fast.
        using var provider = _server.CreateClient(options =>
        {
            options.TokenRefresh.RefreshCheckInterval = TimeSpan.FromMilliseconds(100);
            options.TokenRefresh.RefreshBeforeExpiration = TimeSpan.FromHours(2);
        });
        var oldAccess = await RegisterAndLoginAsync(provider, "rita");
        // RunContinuationsAsynchronously keeps the awaiting test code off the thread that raises
        // the event.
        var refreshed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult, because the timer can refresh again before the services stop and a second
        // SetResult would throw.
        provider.GetRequiredService<ITokenRefreshService>().TokensRefreshed +=
            (_, e) => refreshed.TrySetResult(e.NewTokens!.AccessToken);

        var hosted = provider.GetServices<IHostedService>().ToList();
        foreach (var service in hosted) await service.StartAsync(CancellationToken.None);
        try
        {
            // Fifteen seconds bounds the wait if the timer never refreshes.
            var newAccess = await refreshed.Task.WaitAsync(TimeSpan.FromSeconds(15));
            Assert.NotEqual(oldAccess, newAccess);
        }
        finally
        {
            foreach (var service in hosted) await service.StopAsync(CancellationToken.None);
        }
        // After stopping, storage holds the refreshed pair, not the one from login.
        Assert.NotEqual(oldAccess, (await StandInServer.Get<ITokenStorage>(provider).GetTokensAsync())!.AccessToken);
    }

    [Fact]
    public async Task File_storage_keeps_the_tokens_across_containers_until_logout()
    {
        // The directory does not exist beforehand, so the storage must create it, and finally
        // removes it.
        var path = Path.Combine(Path.GetTempPath(), $"authclient-{Guid.NewGuid():N}", "tokens.json");
        Action<AuthClientOptions> useFile = options =>
        {
            options.TokenStorage.StorageType = TokenStorageType.File;
            options.TokenStorage.FilePath = path;
        };
        try
        {
            string access;
            using (var provider = _server.CreateClient(useFile))
            {
                access = await RegisterAndLoginAsync(provider, "sam");
            }
            Assert.True(File.Exists(path));
            // The access token does not appear in plain text in the file.
            Assert.DoesNotContain(access, await File.ReadAllTextAsync(path));

            using var next = _server.CreateClient(useFile);
            // A new container on the same path reads back the tokens the first one saved.
            Assert.Equal(access, (await StandInServer.Get<ITokenStorage>(next).GetTokensAsync())!.AccessToken);
            await StandInServer.Get<IAuthenticationService>(next).LogoutAsync(access);
            // Logout through the client deletes the token file.
            Assert.False(File.Exists(path));
        }
        finally
        {
            // The directory remains after the file is gone, so it is deleted recursively here.
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }
    }
}
