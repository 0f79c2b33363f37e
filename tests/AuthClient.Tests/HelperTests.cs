/*
 * Unit tests for helpers that need no server: symmetric encryption with a string key, the retry
 * wrapper with its transient-error filter, reading claims and expiry from a JWT, text of a
 * fingerprint token payload that does not depend on culture, and validation of client options.
 * Each test builds its inputs directly and calls static helpers or plain types.
 */
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using AuthClient.Configuration;
using AuthClient.Helpers;
using AuthClient.Services.Implementations;

namespace AuthClient.Tests;

public class HelperTests
{
    [Fact]
    public void Encrypted_text_decrypts_with_its_key_only()
    {
        var cipher = CryptographyHelper.Encrypt("secret tokens", "key-one");
        Assert.NotEqual("secret tokens", cipher);
        Assert.Equal("secret tokens", CryptographyHelper.Decrypt(cipher, "key-one"));

        // A wrong key may throw CryptographicException or yield other text; either counts, as long
        // as the original plaintext does not come back.
        string? withWrongKey;
        try { withWrongKey = CryptographyHelper.Decrypt(cipher, "key-two"); }
        catch (CryptographicException) { withWrongKey = null; }
        Assert.NotEqual("secret tokens", withWrongKey);
    }

    [Fact]
    public async Task Retry_repeats_transient_failures_but_not_cancellation()
    {
        // Two retries, a one-millisecond delay and no jitter keep the test fast and repeatable.
        var options = new RetryOptions { MaxRetryAttempts = 2, BaseDelay = TimeSpan.FromMilliseconds(1), UseJitter = false };

        var calls = 0;
        // The first call throws IOException, which IsTransientError treats as transient, so a
        // second call runs and returns the result: two calls in all.
        var result = await RetryHelper.ExecuteWithRetryAsync(async () =>
        {
            await Task.Yield();
            if (++calls == 1) throw new IOException("transient");
            return "done";
        }, options, RetryHelper.IsTransientError);
        Assert.Equal(("done", 2), (result, calls));

        calls = 0;
        // OperationCanceledException is not retried: it propagates after a single call.
        await Assert.ThrowsAsync<OperationCanceledException>(() => RetryHelper.ExecuteWithRetryAsync<string>(() =>
        {
            calls++;
            throw new OperationCanceledException();
        }, options, RetryHelper.IsTransientError));
        Assert.Equal(1, calls);
    }

    [Fact]
    public void TokenHelper_reads_claims_and_expiry_from_a_jwt()
    {
        var expires = DateTime.UtcNow.AddMinutes(30);
        // The token has no signing credentials, so the helpers must read its claims without
        // checking a signature.
        var jwt = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
            claims: new[] { new Claim("sub", "user-7"), new Claim("role", "admin"), new Claim("role", "admin"), new Claim("permission", "users.read") },
            expires: expires));

        Assert.Equal("user-7", TokenHelper.GetUserIdFromToken(jwt));
        // The role claim appears twice in the token but comes back once.
        Assert.Equal(new[] { "admin" }, TokenHelper.GetRolesFromToken(jwt));
        Assert.Equal(new[] { "users.read" }, TokenHelper.GetPermissionsFromToken(jwt));
        // JWT expiry is stored in whole seconds, so the value read back can be up to one second
        // earlier than the DateTime passed in.
        Assert.InRange(TokenHelper.GetTokenExpiration(jwt)!.Value, expires.AddSeconds(-1), expires);
        Assert.False(TokenHelper.IsTokenExpired(jwt));
        // Text that is not a JWT gives null and not an exception.
        Assert.Null(TokenHelper.GetUserIdFromToken("not-a-jwt"));
    }

    [Fact]
    public void Fingerprint_payload_reads_back_with_the_same_text_in_any_culture()
    {
        var culture = CultureInfo.CurrentCulture;
        // ru-RU formats dates and numbers differently from the invariant culture, so a
        // culture-dependent ToString would break the round trip or the expected prefix.
        CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
        try
        {
            var payload = new FingerprintTokenPayload("svc-a", new DateTime(2026, 12, 14, 5, 6, 7, DateTimeKind.Utc), "user-1", "42", "127.0.0.1", "agent", "fp");
            var read = JsonSerializer.Deserialize<FingerprintTokenPayload>(JsonSerializer.Serialize(payload))!;
            Assert.Equal(payload.ToString(), read.ToString());
            // The timestamp appears after the first field in round-trip ISO 8601 form, with seven
            // fractional digits and a trailing Z.
            Assert.StartsWith("svc-a|2026-12-14T05:06:07.0000000Z|", read.ToString());
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void Options_without_server_url_are_refused()
    {
        // Service id and encryption key are set, so the server URL is the only missing value, and
        // Validate names it as the parameter.
        var options = new AuthClientOptions { ServiceId = "svc", TokenStorage = { EncryptionKey = "k" } };
        var error = Assert.Throws<ArgumentException>(options.Validate);
        Assert.Equal("ServerUrl", error.ParamName);
    }
}
