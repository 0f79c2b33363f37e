/*
 * Exercises IServiceToServiceAuthenticationService against the in-process server. One test follows
 * a service's own token through caching, expiry checks, an explicit refresh, a forced short
 * lifetime and a failed refresh after deactivation. The other shows how a called service judges a
 * caller's token before a grant, after it and after its revocation. Each test registers fresh
 * services through an admin container, then builds a second container signed in as that service,
 * so tokens are issued to it and not to the default test-service. Both tests share one
 * StandInServer, whose stored data carries over between them.
 */
using AuthClient.Exceptions;
using AuthClient.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace AuthClient.Tests;

public class ServiceToServiceTests : IClassFixture<StandInServer>
{
    private readonly StandInServer _server;

    public ServiceToServiceTests(StandInServer server) => _server = server;

    [Fact]
    public async Task The_service_token_is_cached_refreshed_near_expiry_and_a_failed_refresh_falls_back_to_login()
    {
        using var admin = _server.CreateClient();
        var management = StandInServer.Get<IServiceManagementService>(admin);
        var (service, credentials) = await RegisteredService.CreateAsync(admin, "mailer");
        using var provider = _server.CreateClient(o => RegisteredService.SignInAs(o, service, credentials));
        var s2s = StandInServer.Get<IServiceToServiceAuthenticationService>(provider);

        var token = await s2s.GetServiceTokenAsync();
        // The second read returns the same token, so the client holds on to the first one.
        Assert.Equal(token, await s2s.GetServiceTokenAsync());
        // These two checks bound the token's remaining life: more than five minutes, less than two
        // hours.
        Assert.False(s2s.IsTokenExpiringSoon(token, TimeSpan.FromMinutes(5)));
        Assert.True(s2s.IsTokenExpiringSoon(token, TimeSpan.FromHours(2)));
        // A string that cannot be read as a token counts as expiring even with a zero margin.
        Assert.True(s2s.IsTokenExpiringSoon("not-a-token", TimeSpan.Zero));

        // A refresh replaces the token pair: the old token is no longer recognised.
        var refreshed = await s2s.RefreshServiceTokenNowAsync();
        // Only the source id is asserted here, since the service is checked against its own id.
        Assert.Equal(service.Id, (await s2s.ValidateAccessFromTokenAsync(refreshed, service.Id, "r1")).SourceServiceId);
        // The replaced token no longer resolves to any source, so the result carries an empty
        // SourceServiceId.
        Assert.Equal("", (await s2s.ValidateAccessFromTokenAsync(token, service.Id, "r2")).SourceServiceId);

        // Tokens that live less than the client's five-minute margin are refreshed on the next read.
        var issuer = _server.App.Services.GetRequiredService<AuthServer.TokenIssuer>();
        // The issuer comes from the server's root container and is shared by every test on this
        // fixture, so its lifetime is saved here and restored in finally.
        var lifetime = issuer.AccessTokenLifetime;
        issuer.AccessTokenLifetime = TimeSpan.FromMinutes(4);
        try
        {
            var shortLived = await s2s.RefreshServiceTokenNowAsync();
            // A four-minute lifetime is already inside the margin, so the next read fetches a new
            // token instead of returning this one.
            Assert.NotEqual(shortLived, await s2s.GetServiceTokenAsync());
        }
        finally
        {
            issuer.AccessTokenLifetime = lifetime;
        }

        // An inactive service cannot refresh; the client then logs in, which fails too.
        await management.DeactivateServiceAsync(service.Id);
        // Deactivation comes last because this service cannot get tokens afterwards.
        var failed = await Assert.ThrowsAsync<AuthenticationException>(() => s2s.RefreshServiceTokenNowAsync());
        Assert.StartsWith("Service authentication failed", failed.Message);
    }

    [Fact]
    public async Task A_grant_makes_ValidateAccessFromToken_allow_the_call_and_its_revocation_deny_it()
    {
        using var admin = _server.CreateClient();
        var management = StandInServer.Get<IServiceManagementService>(admin);
        var (caller, credentials) = await RegisteredService.CreateAsync(admin, "caller");
        // The target gets no credentials; it only serves as the id that tokens are checked
        // against.
        var target = (await management.RegisterServiceAsync($"target-{Guid.NewGuid():N}", "Target", "")).Service!;
        using var callerClient = _server.CreateClient(o => RegisteredService.SignInAs(o, caller, credentials));
        var token = await StandInServer.Get<IServiceToServiceAuthenticationService>(callerClient).GetServiceTokenAsync();
        // The called service checks the token with its own client.
        using var targetClient = _server.CreateClient(o => o.ServiceId = target.Id);
        var s2s = StandInServer.Get<IServiceToServiceAuthenticationService>(targetClient);

        // Without a grant the call is refused, but the caller is still identified from its token.
        var denied = await s2s.ValidateAccessFromTokenAsync(token, target.Id, "r1");
        Assert.Equal((false, caller.Id), (denied.IsAuthorized, denied.SourceServiceId));

        await management.GrantServiceToServicePermissionAsync(caller.Id, target.Id, "orders.read");
        var allowed = await s2s.ValidateAccessFromTokenAsync(token, target.Id, "r2");
        Assert.True(allowed.IsAuthorized);
        Assert.Equal((target.Id, caller.Id, caller.Name), (allowed.ServiceId, allowed.SourceServiceId, allowed.SourceServiceName));
        // Permissions lists exactly the one granted name.
        Assert.Equal(new[] { "orders.read" }, allowed.Permissions);
        Assert.True(allowed.CacheUntil > DateTime.UtcNow);
        // The grant runs from caller to target only: the same token checked against the caller's
        // own id is refused.
        Assert.False((await s2s.ValidateAccessFromTokenAsync(token, caller.Id, "r3")).IsAuthorized);
        Assert.False((await s2s.ValidateAccessFromTokenAsync("not-a-token", target.Id, "r4")).IsAuthorized);

        // Exactly one grant exists for this pair, and its id is what revocation takes.
        var grant = Assert.Single((await management.ListServiceToServicePermissionsAsync(caller.Id, target.Id)).Permissions);
        Assert.True((await management.RevokeServiceToServicePermissionAsync(grant.Id)).Success);
        // Revocation applies on the very next check, even though the earlier allowed result had a
        // CacheUntil still in the future.
        Assert.False((await s2s.ValidateAccessFromTokenAsync(token, target.Id, "r5")).IsAuthorized);
    }
}
