/*
 * Runs real web programs on free loopback ports against the in-process server. StartWebProgram
 * builds one with AddTokenValidation and UseTokenValidation, copying the server's Jwt issuer,
 * audience and signing key into TokenValidation settings, and maps /me to echo what the
 * HttpContext extensions read from the token. SignIn creates a user with a role and a permission
 * through the client and logs them in, producing a token the programs must accept. ForgedToken
 * signs tokens locally to test expiry and wrong keys. The last test wires a called service with
 * UseAuthClient and a calling service whose factory-made HttpClient carries its service token.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using AuthClient.Extensions;
using AuthClient.Services.Interfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;

namespace AuthClient.Tests;

/// <summary>
/// A web program built as src/Examples/ProgramExample.cs builds it, with the "TokenValidation"
/// section of its configuration pointing at the stand-in's signing key, issuer and audience.
/// </summary>
public class TokenValidationMiddlewareTests : IClassFixture<StandInServer>
{
    private readonly StandInServer _server;

    public TokenValidationMiddlewareTests(StandInServer server) => _server = server;

    /// <summary>
    /// Shape of /me's JSON reply, read back with GetFromJsonAsync.
    /// </summary>
    public record Caller(string? UserId, List<string> Roles, List<string> Permissions, bool Authenticated);

    private async Task<(WebApplication App, HttpClient Http)> StartWebProgram(bool allowQueryString = false)
    {
        // The server's Jwt section supplies the values every incoming token is checked against.
        var jwt = _server.App.Configuration.GetSection("Jwt");
        var url = $"http://127.0.0.1:{StandInServer.FreePort()}";
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["TokenValidation:ValidIssuer"] = jwt["Issuer"],
            ["TokenValidation:ValidAudience"] = jwt["Audience"],
            ["TokenValidation:SecretKey"] = jwt["SigningKey"],
            ["TokenValidation:AllowTokenInQueryString"] = allowQueryString.ToString()
        });
        builder.Services.AddTokenValidation(builder.Configuration);
        var app = builder.Build();
        app.UseTokenValidation();
        app.MapGet("/me", (HttpContext context) =>
            new Caller(context.GetUserId(), context.GetUserRoles(), context.GetUserPermissions(), context.IsAuthenticated()));
        await app.StartAsync();
        // The caller owns the returned app and disposes it with await using.
        return (app, new HttpClient { BaseAddress = new Uri(url) });
    }

    /// <summary>
    /// Registers a user holding the role "editor" with the permission "doc.edit" for test-service,
    /// and signs them in there.
    /// </summary>
    private async Task<(string UserId, string Token)> SignIn(string username)
    {
        using var provider = _server.CreateClient();
        var user = await StandInServer.Get<IUserRegistrationService>(provider).RegisterUserAsync(username, $"{username}@example.com", "Secret#123");
        var role = (await StandInServer.Get<IRoleService>(provider).CreateRoleAsync("editor", "", "test-service")).Role!;
        var permissions = StandInServer.Get<IPermissionService>(provider);
        // The permission name includes the username, which /me later reports back.
        var edit = (await permissions.CreatePermissionAsync($"doc.edit.{username}", "Edit", "", "test-service")).Permission!;
        await permissions.AssignPermissionToRoleAsync(role.Id, edit.Id);
        await StandInServer.Get<IUserRoleService>(provider).AssignRoleToUserAsync(user.User!.Id, role.Id, "test-service");
        var login = await StandInServer.Get<IAuthenticationService>(provider).LoginAsync(username, "Secret#123", "test-service");
        Assert.True(login.Success, login.Message);
        return (user.User!.Id, login.Tokens!.AccessToken);
    }

    /// <summary>
    /// Signs a token for subject intruder with the server's issuer and audience, so only the key
    /// and expiry differ from a real one. notBefore is two hours before expiry: for an expiry ten
    /// minutes ago, the token started two hours and ten minutes ago, so expiry is the only time
    /// check it fails.
    /// </summary>
    private string ForgedToken(string signingKey, DateTime expires) =>
        new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
            issuer: _server.App.Configuration["Jwt:Issuer"],
            audience: _server.App.Configuration["Jwt:Audience"],
            claims: new[] { new Claim("sub", "intruder") },
            notBefore: expires.AddHours(-2),
            expires: expires,
            signingCredentials: new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(signingKey)), SecurityAlgorithms.HmacSha256)));

    [Fact]
    public async Task A_stand_in_token_passes_and_the_endpoint_sees_its_caller()
    {
        var (userId, token) = await SignIn("web-caller");
        var (app, http) = await StartWebProgram();
        await using var _ = app;

        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        var caller = await http.GetFromJsonAsync<Caller>("/me");

        Assert.Equal(userId, caller!.UserId);
        Assert.Equal(new[] { "editor" }, caller.Roles);
        Assert.Equal(new[] { "doc.edit.web-caller" }, caller.Permissions);
        Assert.True(caller.Authenticated);
    }

    [Fact]
    public async Task Missing_expired_or_wrongly_signed_tokens_get_401()
    {
        var (app, http) = await StartWebProgram();
        await using var _ = app;
        var key = _server.App.Configuration["Jwt:SigningKey"]!;

        // A request with no token at all gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/me")).StatusCode);
        // The first token has the right key but expired ten minutes ago; the second is current but
        // signed with a different key.
        foreach (var token in new[] { ForgedToken(key, DateTime.UtcNow.AddMinutes(-10)), ForgedToken(key + "-other", DateTime.UtcNow.AddHours(1)) })
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/me");
            request.Headers.Authorization = new("Bearer", token);
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(request)).StatusCode);
        }
    }

    [Fact]
    public async Task Cookie_token_passes_and_query_token_only_when_allowed()
    {
        var (_, token) = await SignIn("cookie-caller");
        var (app, http) = await StartWebProgram();
        var (queryApp, queryHttp) = await StartWebProgram(allowQueryString: true);
        await using var _1 = app;
        await using var _2 = queryApp;

        using var request = new HttpRequestMessage(HttpMethod.Get, "/me");
        // The token travels as the auth-token cookie instead of the Authorization header.
        request.Headers.Add("Cookie", $"auth-token={token}");
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(request)).StatusCode);

        // In the access_token query parameter, the same token is refused by the default program
        // and accepted by the one built with AllowTokenInQueryString.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync($"/me?access_token={token}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await queryHttp.GetAsync($"/me?access_token={token}")).StatusCode);
    }

    [Fact]
    public async Task UseAuthClient_passes_a_granted_services_call_and_refuses_one_without_a_token()
    {
        using var admin = _server.CreateClient();
        var (caller, credentials) = await RegisteredService.CreateAsync(admin, "web-caller");
        // The target is only registered; it needs no credentials because it checks tokens and does
        // not request them.
        var target = (await StandInServer.Get<IServiceManagementService>(admin).RegisterServiceAsync($"web-target-{Guid.NewGuid():N}", "Target", "")).Service!;
        // Without this grant, the factory client's call below would not be authorized for the
        // target.
        await StandInServer.Get<IServiceManagementService>(admin).GrantServiceToServicePermissionAsync(caller.Id, target.Id, "orders.read");

        // The called service: a web program that checks incoming service tokens.
        var url = $"http://localhost:{StandInServer.FreePort()}";
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Services.AddAuthClient(options =>
        {
            options.ServerUrl = _server.Url;
            // The called program's ServiceId is the target's id, so incoming tokens are judged by
            // grants to the target.
            options.ServiceId = target.Id;
            options.TokenStorage.EncryptionKey = "test-encryption-key-0123456789abcdef";
        });
        await using var app = builder.Build();
        app.UseAuthClient();
        app.MapGet("/orders", () => "orders");
        await app.StartAsync();

        // The calling service: its IHttpClientFactory clients carry its service token.
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddAuthClient(options =>
        {
            options.ServerUrl = _server.Url;
            options.TokenStorage.EncryptionKey = "test-encryption-key-0123456789abcdef";
            RegisteredService.SignInAs(options, caller, credentials);
        });
        // The factory client gets OK while a plain HttpClient to the same URL gets 401, so the
        // service token is added only to clients built through AddAuthClient's container.
        services.AddHttpClient("target", client => client.BaseAddress = new Uri(url));
        using var callerProvider = services.BuildServiceProvider();

        var granted = await callerProvider.GetRequiredService<IHttpClientFactory>().CreateClient("target").GetAsync("/orders");
        Assert.Equal(HttpStatusCode.OK, granted.StatusCode);
        // A request with no token is refused with 401 by UseAuthClient.
        Assert.Equal(HttpStatusCode.Unauthorized, (await new HttpClient { BaseAddress = new Uri(url) }.GetAsync("/orders")).StatusCode);
    }
}
