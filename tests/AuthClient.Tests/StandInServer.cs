using System.Net;
using System.Net.Sockets;
using AuthClient.Configuration;
using AuthClient.Extensions;
using AuthClient.Services.Interfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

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
    public ServiceProvider CreateClient(Action<AuthClientOptions>? configure = null)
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
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true, ValidateOnBuild = true });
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
