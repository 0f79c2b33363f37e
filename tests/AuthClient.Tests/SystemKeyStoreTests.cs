/*
 * Runs the SystemKeyStore token storage against the operating system's key store, building it
 * through AddAuthClient as a program would. It checks direct use of the storage and runs the
 * bundled SystemKeyStoreExample. The first test shows that two storages with different key
 * prefixes keep separate tokens. The second captures console output and looks for the example's
 * expected lines.
 */
using AuthClient.Configuration;
using AuthClient.Examples;
using AuthClient.Extensions;
using AuthClient.Models.Auth;
using AuthClient.TokenManagement;
using Microsoft.Extensions.DependencyInjection;

namespace AuthClient.Tests;

/// <summary>
/// Needs the Secret Service (gnome-keyring over D-Bus, secret-tool): .ci/run provides it.
/// </summary>
public class SystemKeyStoreTests
{
    /// <summary>
    /// Only ITokenStorage is resolved from this container, and KeyPrefix keeps each instance's
    /// entries apart from the other's.
    /// </summary>
    private static ITokenStorage Storage(string keyPrefix)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddAuthClient(options =>
        {
            options.ServerUrl = "http://127.0.0.1:5999";
            options.ServiceId = "test-service";
            options.TokenStorage.EncryptionKey = "test-encryption-key-0123456789abcdef";
            options.TokenStorage.StorageType = TokenStorageType.SystemKeyStore;
            options.TokenStorage.KeyPrefix = keyPrefix;
        });
        return services.BuildServiceProvider().GetRequiredService<ITokenStorage>();
    }

    /// <summary>
    /// ExpiresAt is an hour ahead in Unix seconds, so HasValidTokensAsync reports these tokens as
    /// valid.
    /// </summary>
    private static AuthTokens Tokens(string userId) => new()
    {
        AccessToken = $"{userId}-access",
        RefreshToken = $"{userId}-refresh",
        ExpiresAt = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(),
        UserId = userId
    };

    [Fact]
    public async Task Key_store_saves_reads_and_clears_tokens_per_prefix()
    {
        var first = Storage("KeyStoreTestFirst");
        var second = Storage("KeyStoreTestSecond");

        await first.SaveTokensAsync(Tokens("alice"));
        await second.SaveTokensAsync(Tokens("bob"));

        Assert.Equal("alice-access", (await first.GetTokensAsync())?.AccessToken);
        Assert.Equal("bob-refresh", await second.GetRefreshTokenAsync());
        Assert.True(await first.HasValidTokensAsync());

        // Clearing the first prefix must leave the second prefix's tokens in place.
        await first.ClearTokensAsync();
        Assert.Null(await first.GetTokensAsync());
        Assert.False(await first.HasValidTokensAsync());
        Assert.Equal("bob", (await second.GetTokensAsync())?.UserId);

        // The second entry is cleared too, so the run leaves nothing in the key store.
        await second.ClearTokensAsync();
    }

    [Fact]
    public async Task Key_store_example_runs_its_four_examples_to_the_end()
    {
        var output = new StringWriter();
        var console = Console.Out;
        // Console.SetOut is process-wide, so the original writer is restored in finally even if
        // the example throws.
        Console.SetOut(output);
        try
        {
            await SystemKeyStoreExample.Main(Array.Empty<string>());
        }
        finally
        {
            Console.SetOut(console);
        }

        var text = output.ToString();
        // The asserted phrases are lines the example writes to the console, and no line with its
        // error prefix may appear.
        Assert.Contains("Текущий пользователь: bob", text);
        Assert.Contains("Есть токены после очистки: False", text);
        Assert.Contains("Есть валидные токены (должно быть false): False", text);
        Assert.DoesNotContain("Ошибка:", text);
    }
}
