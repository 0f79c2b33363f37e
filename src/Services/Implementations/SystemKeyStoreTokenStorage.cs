using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Models.Auth;
using AuthClient.TokenManagement;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Diagnostics;
using System.Text.Json;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Хранилище токенов на основе системного хранилища ключей
/// Внимание: реализация зависит от службы хранилища ключей операционной системы
/// </summary>
public class SystemKeyStoreTokenStorage : ITokenStorage
{
    private readonly TokenStorageOptions _options;
    private const string CURRENT_USER_KEY_SUFFIX = "_CurrentUser";

    /// <summary>
    /// The options are not validated here: tokens go to the key store unencrypted, so
    /// EncryptionKey plays no part. The logger is accepted but not stored. Construction ends in a
    /// TokenStorageException where the platform has no key store (see IsPlatformSupported).
    /// </summary>
    public SystemKeyStoreTokenStorage(IOptions<TokenStorageOptions> options, ILogger<SystemKeyStoreTokenStorage>? logger = null)
    {
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));

        // Проверяем поддержку платформы
        if (!IsPlatformSupported())
        {
            throw new TokenStorageException("System key store is not supported on this platform");
        }
    }

    public async Task SaveTokensAsync(AuthTokens tokens, CancellationToken cancellationToken = default)
    {
        if (tokens == null)
        {
            throw new ArgumentNullException(nameof(tokens));
        }

        try
        {
            // A null or empty UserId maps to the shared key "{prefix}_Tokens", so tokens saved
            // without a user overwrite each other.
            var key = GetTokenKey(tokens.UserId);
            var json = JsonSerializer.Serialize(tokens);

            await Task.Run(() =>
            {
                // Сохраняем данные токенов
                SaveToKeyStore(key, json);

                // Сохраняем идентификатор текущего пользователя
                var currentUserKey = GetCurrentUserKey();
                // The current-user entry stores an empty string for anonymous tokens, which
                // GetTokensAsync later resolves back to the shared key.
                SaveToKeyStore(currentUserKey, tokens.UserId ?? string.Empty);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not ArgumentNullException)
        {
            throw new TokenStorageException("Failed to save tokens to system key store", ex);
        }
    }

    public async Task<AuthTokens?> GetTokensAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Получаем ID текущего пользователя
            var currentUserKey = GetCurrentUserKey();
            // Reading takes two key-store calls: first the current user ID, then the token entry
            // keyed by that ID.
            var currentUserId = await Task.Run(() => ReadFromKeyStore(currentUserKey), cancellationToken).ConfigureAwait(false);

            // Строим ключ токенов по ID текущего пользователя
            if (string.IsNullOrEmpty(currentUserId))
            {
                currentUserId = string.Empty;
            }

            var key = GetTokenKey(currentUserId);
            var json = await Task.Run(() => ReadFromKeyStore(key), cancellationToken).ConfigureAwait(false);

            // A missing or empty entry means there are no tokens, and the method returns null
            // instead of throwing.
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            return JsonSerializer.Deserialize<AuthTokens>(json);
        }
        catch (Exception ex)
        {
            throw new TokenStorageException("Failed to get tokens from system key store", ex);
        }
    }

    public async Task UpdateTokensAsync(AuthTokens tokens, CancellationToken cancellationToken = default)
    {
        // Для системного хранилища ключей обновление и сохранение реализованы одинаково
        await SaveTokensAsync(tokens, cancellationToken).ConfigureAwait(false);
    }

    public async Task ClearTokensAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await Task.Run(() =>
            {
                // Получаем ID текущего пользователя
                var currentUserKey = GetCurrentUserKey();
                var currentUserId = ReadFromKeyStore(currentUserKey);

                // Удаляем данные токенов текущего пользователя
                if (!string.IsNullOrEmpty(currentUserId))
                {
                    var tokenKey = GetTokenKey(currentUserId);
                    DeleteFromKeyStore(tokenKey);
                }

                // Удаляем данные токенов анонимного пользователя
                var anonymousKey = GetTokenKey(string.Empty);
                DeleteFromKeyStore(anonymousKey);

                // Удаляем идентификатор текущего пользователя
                DeleteFromKeyStore(currentUserKey);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw new TokenStorageException("Failed to clear tokens from system key store", ex);
        }
    }

    public async Task<bool> HasValidTokensAsync(CancellationToken cancellationToken = default)
    {
        var tokens = await GetTokensAsync(cancellationToken).ConfigureAwait(false);
        // Returns false both when there are no stored tokens and when the stored tokens are
        // expired.
        return tokens is { IsExpired: false };
    }

    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        var tokens = await GetTokensAsync(cancellationToken).ConfigureAwait(false);
        return tokens?.AccessToken;
    }

    public async Task<string?> GetRefreshTokenAsync(CancellationToken cancellationToken = default)
    {
        var tokens = await GetTokensAsync(cancellationToken).ConfigureAwait(false);
        return tokens?.RefreshToken;
    }

    #region Private Methods

    /// <summary>
    /// With prefix "AuthClient" and user "42", the key is "AuthClient_Tokens_42"; an empty prefix
    /// falls back to "AuthClient".
    /// </summary>
    private string GetTokenKey(string? userId)
    {
        var prefix = string.IsNullOrEmpty(_options.KeyPrefix) ? "AuthClient" : _options.KeyPrefix;
        return string.IsNullOrEmpty(userId) ? $"{prefix}_Tokens" : $"{prefix}_Tokens_{userId}";
    }

    private string GetCurrentUserKey()
    {
        var prefix = string.IsNullOrEmpty(_options.KeyPrefix) ? "AuthClient" : _options.KeyPrefix;
        return $"{prefix}{CURRENT_USER_KEY_SUFFIX}";
    }

    /// <summary>
    /// Supported on Linux where the Secret Service client secret-tool is on the PATH.
    /// </summary>
    private bool IsPlatformSupported()
    {
        return OperatingSystem.IsLinux() &&
               (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                   .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                   .Any(dir => File.Exists(Path.Combine(dir, "secret-tool")));
    }

    private void SaveToKeyStore(string key, string value)
    {
        RunSecretTool(value, "store", "--label", key, "application", "AuthClient", "key", key);
    }

    private string? ReadFromKeyStore(string key)
    {
        // secret-tool lookup exits with 1 and prints nothing when no entry matches.
        var (exitCode, output) = RunSecretTool(null, "lookup", "application", "AuthClient", "key", key);
        return exitCode == 0 ? output : null;
    }

    private void DeleteFromKeyStore(string key)
    {
        RunSecretTool(null, "clear", "application", "AuthClient", "key", key);
    }

    /// <summary>
    /// Runs secret-tool with the secret (if any) on standard input; a store that fails throws.
    /// </summary>
    private static (int ExitCode, string Output) RunSecretTool(string? input, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("secret-tool")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Failed to start secret-tool");
        if (input != null)
        {
            process.StandardInput.Write(input);
        }
        process.StandardInput.Close();

        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();

        if (input != null && process.ExitCode != 0)
        {
            throw new InvalidOperationException($"secret-tool {arguments[0]} failed: {error}");
        }

        return (process.ExitCode, output);
    }

    #endregion
}
