using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using AuthClient.Configuration;
using AuthClient.Extensions;
using AuthClient.Services.Interfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

namespace AuthClient.Tests;

/// <summary>
/// The stand-in authorization server, started in-process on a free loopback port, and client
/// containers built with AddAuthClient against it, as a program builds them.
/// </summary>
public sealed class StandInServer : IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;

    public string Url { get; } = $"http://127.0.0.1:{FreePort()}";

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async Task InitializeAsync()
    {
        App = AuthServer.Program.BuildApp(Url);
        await App.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await App.DisposeAsync();
    }

    /// <summary>
    /// A container with AddAuthClient pointed at this server (in-memory token storage with an
    /// encryption key, no retries), validated as a web host validates it.
    /// </summary>
    public ServiceProvider CreateClient(Action<AuthClientOptions>? configure = null, Action<IServiceCollection>? configureServices = null)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddAuthClient(options =>
        {
            options.ServerUrl = Url;
            options.ServiceId = "test-service";
            options.TokenStorage.EncryptionKey = "test-encryption-key-0123456789abcdef";
            options.Retry.EnableRetry = false;
            configure?.Invoke(options);
        });
        configureServices?.Invoke(services);
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true, ValidateOnBuild = true });
    }

    /// <summary>
    /// A client as CreateClient builds it, with retries on, whose first reply to the named gRPC
    /// method is lost after the server has handled the call: the caller gets Internal instead.
    /// calls holds how many times the method reached the server.
    /// </summary>
    public ServiceProvider CreateClientLosingFirstReply(string method, out StrongBox<int> calls)
    {
        var sent = calls = new StrongBox<int>();
        return CreateClient(
            options => (options.Retry.EnableRetry, options.Retry.BaseDelay) = (true, TimeSpan.FromMilliseconds(10)),
            services => services.ConfigureAll<HttpClientFactoryOptions>(factory =>
                factory.HttpMessageHandlerBuilderActions.Add(builder => builder.AdditionalHandlers.Insert(0, new LostReplyHandler(method, sent)))));
    }

    private sealed class LostReplyHandler(string method, StrongBox<int> sent) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            if (!request.RequestUri!.AbsolutePath.EndsWith("/" + method) || Interlocked.Increment(ref sent.Value) > 1)
                return response;
            response.Dispose();
            var lost = new HttpResponseMessage(HttpStatusCode.OK) { Version = HttpVersion.Version20, Content = new ByteArrayContent([]) };
            lost.Content.Headers.ContentType = new("application/grpc");
            lost.Headers.Add("grpc-status", "13");
            return lost;
        }
    }

    /// <summary>
    /// Registers a user through IUserRegistrationService and returns its id.
    /// </summary>
    public static async Task<string> RegisterUserAsync(ServiceProvider provider, string username, string password = "Secret#123")
    {
        var result = await Get<IUserRegistrationService>(provider).RegisterUserAsync(username, $"{username}@example.org", password);
        Assert.True(result.Success, result.Message);
        return result.User!.Id;
    }

    /// <summary>
    /// Resolves T from a new scope of the given container.
    /// </summary>
    public static T Get<T>(ServiceProvider provider) where T : notnull =>
        provider.CreateScope().ServiceProvider.GetRequiredService<T>();
}
