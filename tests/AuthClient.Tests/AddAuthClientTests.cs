/*
 * Checks that AddAuthClient registers a complete, resolvable set of client services. It collects
 * every interface the client library's assembly registers, builds a provider that validates scopes
 * and constructions, and resolves each interface inside a scope. It then resolves two generated
 * contract clients and confirms that the token refresh service is the same object the host runs as
 * a hosted service.
 */
using AuthClient.Extensions;
using AuthClient.Services.Interfaces;
using AuthClient.TokenManagement;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace AuthClient.Tests;

public class AddAuthClientTests
{
    [Fact]
    public void Every_registered_service_interface_resolves_with_scope_validation()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddAuthClient(options =>
        {
            options.ServerUrl = "http://127.0.0.1:5999";
            options.ServiceId = "test-service";
            // The token storage is given an encryption key so that services depending on it can be
            // constructed.
            options.TokenStorage.EncryptionKey = "test-encryption-key-0123456789abcdef";
        });
        // Only interfaces from the client library's own assembly count, so logging's registrations
        // are left out; Distinct folds repeated registrations of one interface.
        var interfaces = services
            .Where(d => d.ServiceType.IsInterface && d.ServiceType.Assembly == typeof(IAuthenticationService).Assembly)
            .Select(d => d.ServiceType).Distinct().ToList();

        // ValidateOnBuild makes the build throw if any registration cannot be constructed, and
        // ValidateScopes makes resolving a scoped service from the root provider throw, which is
        // why the loop resolves through a scope.
        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true, ValidateOnBuild = true });
        using var scope = provider.CreateScope();

        // The lower bound guards the loop below: if the filter matched nothing, the loop would
        // pass without checking anything.
        Assert.True(interfaces.Count >= 28);
        foreach (var serviceType in interfaces)
        {
            Assert.NotNull(scope.ServiceProvider.GetRequiredService(serviceType));
        }
        // The contract clients are classes, not interfaces, so the filter above skips them and
        // they are checked by name.
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<AuthServer.Contracts.AuthService.AuthServiceClient>());
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<AuthServer.Contracts.RoleService.RoleServiceClient>());
        // The refresh service the program resolves is the one the host starts.
        Assert.Contains((IHostedService)provider.GetRequiredService<ITokenRefreshService>(), provider.GetServices<IHostedService>());
    }
}
