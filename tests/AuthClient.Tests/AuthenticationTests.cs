/*
 * Drives the client's authentication and token-validation services against the StandInServer
 * fixture, which the class shares across all its tests. Each test builds and disposes its own
 * client provider, registers its own user through StandInServer.RegisterUserAsync and logs in with
 * Password. It then checks both the returned result and what ITokenStorage holds, since logins,
 * second-factor completion and refreshes store tokens and logout clears them. Each test uses a
 * username that no other test here registers, because the server's Store lives for the whole
 * class. The two-factor test reads that Store directly to get the code a user would receive.
 */
using AuthClient.Models.Profile;
using AuthClient.Models.TwoFactor;
using AuthClient.Services.Interfaces;
using AuthClient.TokenManagement;
using AuthServer;
using Microsoft.Extensions.DependencyInjection;

namespace AuthClient.Tests;

/// <summary>
/// Sign-in, the second factor, Telegram sign-ins, refresh, sign-out, password change and the
/// server's token and permission checks, through IAuthenticationService and ITokenValidationService.
/// </summary>
public class AuthenticationTests : IClassFixture<StandInServer>
{
    /// <summary>
    /// Logins use this password after StandInServer.RegisterUserAsync, so it has to match the one
    /// that helper registers users with.
    /// </summary>
    private const string Password = "Secret#123";
    private readonly StandInServer _server;

    public AuthenticationTests(StandInServer server) => _server = server;

    /// <summary>
    /// The server's own Store, resolved from the fixture's app, lets a test read server-side state
    /// that the client cannot reach.
    /// </summary>
    private Store ServerStore => _server.App.Services.GetRequiredService<Store>();

    [Fact]
    public async Task Login_stores_the_issued_tokens_and_a_wrong_password_is_a_failed_result()
    {
        using var provider = _server.CreateClient();
        var userId = await StandInServer.RegisterUserAsync(provider, "alice");
        var auth = StandInServer.Get<IAuthenticationService>(provider);

        // A wrong password is not thrown as an exception; it comes back as a failed result
        // carrying AUTH_LOGIN_FAILED.
        var refused = await auth.LoginAsync("alice", "wrong", "test-service");
        Assert.False(refused.Success);
        Assert.Equal("AUTH_LOGIN_FAILED", refused.ErrorCode);

        // The organization id passed in is echoed back in the tokens; this organization has no
        // second factor, so the status is NotRequired.
        var login = await auth.LoginAsync("alice", Password, "test-service", "org-1");
        Assert.True(login.Success, login.Message);
        Assert.Equal(userId, login.Tokens!.UserId);
        Assert.Equal("org-1", login.Tokens.OrganizationId);
        Assert.Equal(TwoFactorStatus.NotRequired, login.Tokens.TwoFactorStatus);
        // Reading storage afterwards shows that a successful LoginAsync writes the issued tokens
        // there.
        var stored = await StandInServer.Get<ITokenStorage>(provider).GetTokensAsync();
        Assert.Equal(login.Tokens.AccessToken, stored!.AccessToken);
    }

    [Fact]
    public async Task Two_factor_login_completes_only_with_the_sent_code()
    {
        using var provider = _server.CreateClient();
        var userId = await StandInServer.RegisterUserAsync(provider, "bob");
        // Two-factor type Always makes every login into this organization need a second factor.
        var organization = (await StandInServer.Get<IOrganizationService>(provider).CreateOrganizationAsync(
            "TFA-ORG", "Second factor", "", twoFactorEnabled: true, twoFactorType: Models.Common.TwoFactorAuthType.Always)).Organization!;
        var auth = StandInServer.Get<IAuthenticationService>(provider);
        // An update that leaves the 2FA arguments out keeps the organization's second factor.
        await StandInServer.Get<IOrganizationService>(provider).UpdateOrganizationAsync(organization.Id, organization.Code, "Renamed", null);

        // The second factor belongs to the organization, so a login with no organization still
        // completes in one step.
        Assert.Equal(TwoFactorStatus.NotRequired, (await auth.LoginAsync("bob", Password, "test-service")).Tokens!.TwoFactorStatus);
        var login = await auth.LoginAsync("bob", Password, "test-service", organization.Id);
        Assert.True(login.Success, login.Message);
        Assert.Equal(TwoFactorStatus.Required, login.Tokens!.TwoFactorStatus);
        // While the second factor is pending, no access token is issued; only the session id is
        // returned.
        Assert.Equal("", login.Tokens.AccessToken);
        var sessionId = login.Tokens.TwoFactorSessionId!;

        // The code reaches the user out of band; the test reads the one the stand-in "sent".
        var code = ServerStore.TwoFactorSessions[sessionId].Code;
        // Picks a code that surely differs from the real one: if the sent code is 000000 the test
        // sends 111111, otherwise 000000.
        var wrong = await auth.CompleteTwoFactorAuthAsync(sessionId, code == "000000" ? "111111" : "000000");
        Assert.False(wrong.IsCompleted);

        var done = await auth.CompleteTwoFactorAuthAsync(sessionId, code);
        Assert.True(done.IsCompleted, done.Message);
        Assert.Equal(userId, done.Tokens!.UserId);
        var validation = await StandInServer.Get<ITokenValidationService>(provider).ValidateTokenAsync(done.Tokens.AccessToken, "test-service");
        Assert.True(validation.IsValid);
        // Completing the second factor stores its tokens just as a plain login does.
        Assert.Equal(done.Tokens.AccessToken, (await StandInServer.Get<ITokenStorage>(provider).GetTokensAsync())!.AccessToken);
        // The session is used up.
        Assert.False((await auth.CompleteTwoFactorAuthAsync(sessionId, code)).IsCompleted);
    }

    [Fact]
    public async Task Telegram_logins_find_the_linked_account()
    {
        using var provider = _server.CreateClient();
        var userId = await StandInServer.RegisterUserAsync(provider, "carol");
        // Links Telegram id 7001 and a phone number to the user; the logins below look the account
        // up by these values.
        var linked = await StandInServer.Get<IProfileService>(provider)
            .AddTelegramAccountAsync(userId, new TelegramAccount { TelegramUserId = 7001, PhoneNumber = "+15550001" });
        Assert.True(linked.Success, linked.Message);
        var auth = StandInServer.Get<IAuthenticationService>(provider);

        var byId = await auth.LoginTelegramAsync(7001, "test-service");
        Assert.True(byId.Success, byId.Message);
        Assert.Equal(userId, byId.Tokens!.UserId);
        // When a password is given with a Telegram login it is checked, so the wrong one on the
        // next line fails.
        Assert.True((await auth.LoginTelegramAsync(7001, "test-service", password: Password)).Success);
        Assert.False((await auth.LoginTelegramAsync(7001, "test-service", password: "wrong")).Success);
        // Id 7999 is linked to no account, so the login fails.
        Assert.False((await auth.LoginTelegramAsync(7999, "test-service")).Success);

        var byPhone = await auth.LoginByTelegramAndPhoneAsync(7001, "+15550001", "test-service");
        Assert.True(byPhone.Success, byPhone.Message);
        Assert.Equal(userId, byPhone.Tokens!.UserId);
        // The Telegram id is right but the phone number is not the linked one, so the pair does
        // not match.
        Assert.False((await auth.LoginByTelegramAndPhoneAsync(7001, "+15550002", "test-service")).Success);
    }

    [Fact]
    public async Task Refresh_swaps_the_refresh_token_for_a_new_pair()
    {
        using var provider = _server.CreateClient();
        var userId = await StandInServer.RegisterUserAsync(provider, "dave");
        var auth = StandInServer.Get<IAuthenticationService>(provider);
        var login = await auth.LoginAsync("dave", Password, "test-service");

        var refreshed = await auth.RefreshTokenAsync(login.Tokens!.RefreshToken);
        Assert.True(refreshed.Success, refreshed.Message);
        Assert.Equal(userId, refreshed.Tokens!.UserId);
        // Refreshing issues a new refresh token, and the one from the refresh is the pair stored
        // by the client.
        Assert.NotEqual(login.Tokens.RefreshToken, refreshed.Tokens.RefreshToken);
        Assert.Equal(refreshed.Tokens.AccessToken, (await StandInServer.Get<ITokenStorage>(provider).GetTokensAsync())!.AccessToken);
        Assert.True((await StandInServer.Get<ITokenValidationService>(provider).ValidateTokenAsync(refreshed.Tokens.AccessToken, "test-service")).IsValid);

        // The old refresh token is already spent, so using it again fails with
        // AUTH_REFRESH_FAILED.
        var reused = await auth.RefreshTokenAsync(login.Tokens.RefreshToken);
        Assert.False(reused.Success);
        Assert.Equal("AUTH_REFRESH_FAILED", reused.ErrorCode);
    }

    [Fact]
    public async Task Service_login_takes_the_current_key_and_secret_and_its_refresh_token_is_used_once()
    {
        using var provider = _server.CreateClient();
        // RegisteredService.CreateAsync returns the new service with its current API key and
        // secret.
        var (service, credentials) = await RegisteredService.CreateAsync(provider, "signing-in");
        var auth = StandInServer.Get<IAuthenticationService>(provider);

        var login = await auth.LoginServiceAsync(credentials.ApiKey, credentials.ApiSecret);
        Assert.True(login.Success, login.Message);
        Assert.Equal(service.Id, login.Tokens!.ServiceId);
        Assert.Equal("AUTH_SERVICE_LOGIN_FAILED", (await auth.LoginServiceAsync(credentials.ApiKey, "wrong-secret")).ErrorCode);

        var refreshed = await auth.RefreshServiceTokenAsync(login.Tokens.RefreshToken);
        Assert.True(refreshed.Success, refreshed.Message);
        Assert.Equal(service.Id, refreshed.Tokens!.ServiceId);
        Assert.NotEqual(login.Tokens.RefreshToken, refreshed.Tokens.RefreshToken);
        // A service refresh token works once only, just as a user's does.
        Assert.False((await auth.RefreshServiceTokenAsync(login.Tokens.RefreshToken)).Success);

        // Regenerating the credentials replaces the key and secret, so the old pair no longer logs
        // in.
        await StandInServer.Get<IServiceManagementService>(provider).RegenerateCredentialsAsync(service.Id);
        Assert.False((await auth.LoginServiceAsync(credentials.ApiKey, credentials.ApiSecret)).Success);
    }

    [Fact]
    public async Task Logout_ends_the_token_and_clears_the_stored_tokens()
    {
        using var provider = _server.CreateClient();
        await StandInServer.RegisterUserAsync(provider, "erin");
        var auth = StandInServer.Get<IAuthenticationService>(provider);
        var login = await auth.LoginAsync("erin", Password, "test-service");

        // Logout both clears the client's stored tokens and makes the server reject the access
        // token afterwards.
        var logout = await auth.LogoutAsync(login.Tokens!.AccessToken);
        Assert.True(logout.Success, logout.Message);
        Assert.Null(await StandInServer.Get<ITokenStorage>(provider).GetTokensAsync());
        Assert.False((await StandInServer.Get<ITokenValidationService>(provider).ValidateTokenAsync(login.Tokens.AccessToken, "test-service")).IsValid);
    }

    [Fact]
    public async Task Change_password_needs_the_current_one()
    {
        using var provider = _server.CreateClient();
        var userId = await StandInServer.RegisterUserAsync(provider, "frank");
        var auth = StandInServer.Get<IAuthenticationService>(provider);

        // A wrong current password is refused, and the password stays as it was.
        Assert.False((await auth.ChangePasswordAsync(userId, "wrong", "New#456", "test-service")).Success);
        var changed = await auth.ChangePasswordAsync(userId, Password, "New#456", "test-service");
        Assert.True(changed.Success, changed.Message);
        // After the change, only the new password logs in.
        Assert.False((await auth.LoginAsync("frank", Password, "test-service")).Success);
        Assert.True((await auth.LoginAsync("frank", "New#456", "test-service")).Success);
    }

    [Fact]
    public async Task Server_validates_tokens_and_checks_permissions_from_the_users_roles()
    {
        using var provider = _server.CreateClient();
        var userId = await StandInServer.RegisterUserAsync(provider, "grace");
        // The setup chains service, role in that service, permission on the role and role
        // assignment to the user, so a login for this service carries the editor role and the
        // docs.edit permission.
        var service = (await StandInServer.Get<IServiceManagementService>(provider).RegisterServiceAsync("docs-service", "Docs", "")).Service!;
        var role = (await StandInServer.Get<IRoleService>(provider).CreateRoleAsync("editor", "", service.Id)).Role!;
        var permissions = StandInServer.Get<IPermissionService>(provider);
        await permissions.AssignPermissionToRoleAsync(role.Id, (await permissions.CreatePermissionAsync("docs.edit", "Edit", "", service.Id)).Permission!.Id);
        await StandInServer.Get<IUserRoleService>(provider).AssignRoleToUserAsync(userId, role.Id, service.Id);
        var login = await StandInServer.Get<IAuthenticationService>(provider).LoginAsync("grace", Password, service.Id);
        var validation = StandInServer.Get<ITokenValidationService>(provider);

        var valid = await validation.ValidateTokenAsync(login.Tokens!.AccessToken, service.Id);
        Assert.True(valid.IsValid);
        Assert.Equal(userId, valid.UserId);
        Assert.Contains("docs.edit", valid.Permissions);
        Assert.Contains("editor", valid.Roles);
        // The token is bound to the service it was issued for, so checking it against any other
        // service id fails.
        Assert.False((await validation.ValidateTokenAsync(login.Tokens.AccessToken, "other-service")).IsValid);
        Assert.False((await validation.ValidateTokenAsync("not-a-token", service.Id)).IsValid);

        // The user holds a role only in docs-service, so exactly one available service is listed,
        // with that role.
        var available = Assert.Single((await validation.GetUserAvailableServicesAsync(userId)).Services);
        Assert.Equal("docs-service", available.ServiceCode);
        Assert.Equal(new[] { "editor" }, available.Roles);

        // An unknown user yields a failed result with PERMISSION_CHECK_FAILED rather than an
        // exception.
        var unknown = await validation.CheckPermissionAsync("no-such-user", service.Id, "docs.edit");
        Assert.False(unknown.Success);
        Assert.Equal("PERMISSION_CHECK_FAILED", unknown.ErrorCode);
    }
}
