/*
 * Hosts a peer ASP.NET Core app at localhost and calls it through a named HttpClient, taken from a
 * container set up by AddAuthClient, to check the handlers the client library puts on such
 * HttpClients. The peer echoes the service-token and request-id headers back. It also has a
 * failing endpoint and a succeeding one, which count their hits, so the circuit test can tell
 * which calls actually reached the peer. IAsyncLifetime starts the peer before each test and
 * disposes it after. Interlocked updates _peerHits because parallel requests can run the endpoints
 * at the same time.
 */
using System.Net;
using System.Net.Http.Json;
using AuthClient.Extensions;
using AuthClient.Resilience;
using AuthClient.Services.Interfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace AuthClient.Tests;

/// <summary>
/// An HttpClient from the program's IHttpClientFactory calling a peer web app on "localhost",
/// a host other than the stand-in's 127.0.0.1.
/// </summary>
public class HttpHandlerTests : IClassFixture<StandInServer>, IAsyncLifetime
{
    /// <summary>
    /// The test waits this pause, plus a margin, before it expects the circuit to let a trial call
    /// through; the same value is set as the client's MaxDelay.
    /// </summary>
    private static readonly TimeSpan BreakDuration = TimeSpan.FromMilliseconds(800);
    private readonly StandInServer _server;
    /// <summary>
    /// A free port is picked for each test-class instance, so each test's peer listens on its own
    /// port.
    /// </summary>
    private readonly int _peerPort = StandInServer.FreePort();
    private WebApplication _peer = null!;
    private int _peerHits;

    public HttpHandlerTests(StandInServer server) => _server = server;

    private record Echo(string Token, string RequestId);

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://localhost:{_peerPort}");
        _peer = builder.Build();
        // An absent header echoes back as an empty string, which the server-host check relies on.
        _peer.MapGet("/echo", (HttpRequest r) => new Echo(r.Headers["X-Service-Token"].ToString(), r.Headers["X-Request-Id"].ToString()));
        _peer.MapGet("/fail", () => { Interlocked.Increment(ref _peerHits); return Results.StatusCode(500); });
        _peer.MapGet("/ok", () => { Interlocked.Increment(ref _peerHits); return Results.Ok(); });
        await _peer.StartAsync();
    }

    public async Task DisposeAsync() => await _peer.DisposeAsync();

    [Fact]
    public async Task Calls_to_another_host_carry_the_service_token_and_a_request_id_and_calls_to_the_server_host_do_not()
    {
        using var provider = await SignedInProviderAsync();
        var http = provider.GetRequiredService<IHttpClientFactory>().CreateClient("peer");

        var echo = (await http.GetFromJsonAsync<Echo>($"http://localhost:{_peerPort}/echo"))!;
        Assert.Equal(await provider.GetRequiredService<IServiceToServiceAuthenticationService>().GetServiceTokenAsync(), echo.Token);
        // A request with no X-Request-Id gets a fresh Guid, and the echoed token equals the one
        // the service-to-service auth service hands out.
        Assert.True(Guid.TryParse(echo.RequestId, out _));
        // An X-Request-Id that the caller set is kept and not replaced.
        var own = new HttpRequestMessage(HttpMethod.Get, $"http://localhost:{_peerPort}/echo") { Headers = { { "X-Request-Id", "mine" } } };
        Assert.Equal("mine", (await (await http.SendAsync(own)).Content.ReadFromJsonAsync<Echo>())!.RequestId);

        var toServerHost = (await http.GetFromJsonAsync<Echo>($"http://127.0.0.1:{_peerPort}/echo"))!;
        Assert.Equal(("", ""), (toServerHost.Token, toServerHost.RequestId));
    }

    [Fact]
    public async Task The_circuit_opens_after_repeated_failures_fails_fast_and_lets_one_trial_call_through_after_its_pause()
    {
        using var provider = await SignedInProviderAsync();
        var http = provider.GetRequiredService<IHttpClientFactory>().CreateClient("peer");
        var peer = $"http://localhost:{_peerPort}";

        // Each failure passes its 500 through until FailureThreshold failures are counted; the
        // next call, to an endpoint that would succeed, gets 503 without reaching the peer, as the
        // hit count shows.
        for (var i = 0; i < CircuitBreakerAuthHandler.FailureThreshold; i++)
            Assert.Equal(HttpStatusCode.InternalServerError, (await http.GetAsync(peer + "/fail")).StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await http.GetAsync(peer + "/ok")).StatusCode);
        Assert.Equal(CircuitBreakerAuthHandler.FailureThreshold, _peerHits);

        // After the pause one trial goes through while parallel calls fail fast; a failing trial
        // opens the circuit again, a succeeding one closes it.
        await Task.Delay(BreakDuration + TimeSpan.FromMilliseconds(200));
        // Five parallel calls follow the pause; sorting the status codes puts the single 500
        // first, so one trial reached the peer and the other four got 503.
        var parallel = await Task.WhenAll(Enumerable.Range(0, 5).Select(_ => http.GetAsync(peer + "/fail")));
        Assert.Equal(new[] { HttpStatusCode.InternalServerError }.Concat(Enumerable.Repeat(HttpStatusCode.ServiceUnavailable, 4)),
            parallel.Select(r => r.StatusCode).Order());
        // The failed trial reopened the circuit, so a call that would succeed gets 503.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await http.GetAsync(peer + "/ok")).StatusCode);
        await Task.Delay(BreakDuration + TimeSpan.FromMilliseconds(200));
        // After another pause a succeeding trial closes the circuit, so the next failing call
        // reaches the peer again and returns its 500.
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(peer + "/ok")).StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, (await http.GetAsync(peer + "/fail")).StatusCode);
        // Three calls reached the peer after the threshold failures: the failed trial, the good
        // trial and the last failure.
        Assert.Equal(CircuitBreakerAuthHandler.FailureThreshold + 3, _peerHits);
    }

    /// <summary>
    /// A program's container: AddAuthClient signed in as a newly registered service, with
    /// service-to-service auth on and a short circuit pause, then a named HttpClient.
    /// </summary>
    private async Task<ServiceProvider> SignedInProviderAsync()
    {
        // An admin client registers a new service, and the container then signs in with that
        // service's id and credentials.
        using var admin = _server.CreateClient();
        var (service, credentials) = await RegisteredService.CreateAsync(admin, "peer-caller");
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddAuthClient(options =>
        {
            options.ServerUrl = _server.Url;
            options.TokenStorage.EncryptionKey = "test-encryption-key-0123456789abcdef";
            // With retry off, each HTTP call reaches the peer at most once, which keeps the hit
            // counts exact.
            options.Retry.EnableRetry = false;
            options.Retry.BaseDelay = TimeSpan.FromMilliseconds(100);
            options.Retry.MaxDelay = BreakDuration;
            options.EnableServiceToServiceAuth = true;
            RegisteredService.SignInAs(options, service, credentials);
        });
        // The named client "peer" has no base address, so the tests pass absolute URLs.
        services.AddHttpClient("peer");
        return services.BuildServiceProvider();
    }
}
