/*
 * Tests InMemoryTokenStorage and FileTokenStorage directly, building each with wrapped options and
 * a null logger instead of a container. Both run one shared sequence of save, read, update, expiry
 * and clear, and each adds one check of its own: the in-memory getters follow the most recent
 * save, and the file holds the tokens in a form that hides them.
 */
using AuthClient.Configuration;
using AuthClient.Models.Auth;
using AuthClient.Services.Implementations;
using AuthClient.TokenManagement;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace AuthClient.Tests;

public class TokenStorageTests
{
    private static TokenStorageOptions Options(TokenStorageType type, string? filePath = null) => new()
    {
        StorageType = type,
        EncryptionKey = "test-encryption-key-0123456789abcdef",
        FilePath = filePath
    };

    /// <summary>
    /// RefreshToken is the access token plus a -refresh suffix; expiresAt is in Unix seconds.
    /// </summary>
    private static AuthTokens Tokens(string access, long expiresAt) => new()
    {
        AccessToken = access,
        RefreshToken = access + "-refresh",
        ExpiresAt = expiresAt,
        UserId = "user-1",
        ServiceId = "service-1"
    };

    /// <summary>
    /// Save, read, update, clear, and an expired token reported as not valid.
    /// </summary>
    private static async Task SaveReadUpdateClear(ITokenStorage storage)
    {
        var inAnHour = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        await storage.SaveTokensAsync(Tokens("first", inAnHour));
        Assert.Equal("first", (await storage.GetTokensAsync())?.AccessToken);
        Assert.Equal("first-refresh", await storage.GetRefreshTokenAsync());
        Assert.True(await storage.HasValidTokensAsync());

        await storage.UpdateTokensAsync(Tokens("second", inAnHour));
        Assert.Equal("second", await storage.GetAccessTokenAsync());

        // An ExpiresAt one minute in the past makes HasValidTokensAsync return false.
        await storage.UpdateTokensAsync(Tokens("expired", DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds()));
        Assert.False(await storage.HasValidTokensAsync());

        await storage.ClearTokensAsync();
        // After clearing, GetTokensAsync returns null.
        Assert.Null(await storage.GetTokensAsync());
    }

    [Fact]
    public async Task InMemory_storage_keeps_tokens_until_cleared()
    {
        // The options call is fully qualified because the class's own Options method would
        // otherwise shadow the type.
        var storage = new InMemoryTokenStorage(Microsoft.Extensions.Options.Options.Create(Options(TokenStorageType.InMemory)),
            NullLogger<InMemoryTokenStorage>.Instance);
        await SaveReadUpdateClear(storage);

        // The getters read the tokens saved last, whoever they belong to.
        var inAnHour = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        var anonymous = Tokens("anonymous", inAnHour);
        // This pair with no UserId is overwritten by the next save, and the getters then return
        // the newer pair.
        anonymous.UserId = null;
        await storage.SaveTokensAsync(anonymous);
        await storage.SaveTokensAsync(Tokens("user-1", inAnHour));
        Assert.Equal("user-1", await storage.GetAccessTokenAsync());
        var second = Tokens("user-2", inAnHour);
        second.UserId = "user-2";
        await storage.SaveTokensAsync(second);
        Assert.Equal("user-2", await storage.GetAccessTokenAsync());
    }

    [Fact]
    public async Task File_storage_keeps_encrypted_tokens_until_cleared()
    {
        var path = Path.Combine(Path.GetTempPath(), $"authclient-{Guid.NewGuid():N}", "tokens.json");
        var storage = new FileTokenStorage(Microsoft.Extensions.Options.Options.Create(Options(TokenStorageType.File, path)),
            NullLogger<FileTokenStorage>.Instance);

        await storage.SaveTokensAsync(Tokens("on-disk", DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()));
        // The saved access token cannot be found in the file's text.
        Assert.DoesNotContain("on-disk", await File.ReadAllTextAsync(path));

        // The shared sequence then runs against the same file, overwriting this first save.
        await SaveReadUpdateClear(storage);
    }
}
