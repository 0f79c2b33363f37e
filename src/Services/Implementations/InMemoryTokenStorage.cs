/*
 * Keeps tokens in a thread-safe dictionary for the life of the process: one entry per user and
 * service, plus a shared default slot for tokens without a user id. With EncryptTokens set, only
 * the access and refresh token strings are encrypted before storing and decrypted on every read;
 * the other fields stay in clear. Saves and updates both write the entry and record its key in
 * _currentKey, which GetTokensAsync looks up first. The access, refresh and validity helpers all
 * read through GetTokensAsync. Failures are logged and rethrown as storage errors, except that
 * those three helpers return null or false instead, rethrowing only cancellation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Helpers;
using AuthClient.Models.Auth;
using AuthClient.TokenManagement;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthClient.Services.Implementations
{
    /// <summary>
    /// In-memory implementation of token storage. Keeps tokens in memory only during the application runtime.
    /// Tokens are lost when the application is restarted.
    /// </summary>
    public class InMemoryTokenStorage : ITokenStorage
    {
        /// <summary>
        /// Entries are keyed per user and service; the getters read the entry saved last, or else
        /// one arbitrary entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, AuthTokens> _tokenStore;
        private readonly TokenStorageOptions _options;
        private readonly ILogger<InMemoryTokenStorage> _logger;
        /// <summary>
        /// This key is also the slot for tokens without a user id, so all such saves overwrite one
        /// another.
        /// </summary>
        private readonly string _defaultKey = "default"; // For simple scenarios where only one user session is needed
        /// <summary>
        /// Key of the entry saved or updated last; null until the first save.
        /// </summary>
        private volatile string? _currentKey;

        /// <summary>
        /// Initializes a new instance of the <see cref="InMemoryTokenStorage"/> class
        /// </summary>
        /// <param name="options">Token storage configuration options</param>
        /// <param name="logger">Logger instance for logging</param>
        /// <exception cref="ArgumentNullException">Thrown when options or logger is null</exception>
        public InMemoryTokenStorage(IOptions<TokenStorageOptions> options, ILogger<InMemoryTokenStorage> logger)
        {
            // No options validation happens here; a missing encryption key is only detected when
            // SaveTokensAsync runs.
            _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _tokenStore = new ConcurrentDictionary<string, AuthTokens>();

            _logger.LogDebug("InMemoryTokenStorage initialized with encryption: {EncryptionEnabled}", _options.EncryptTokens);
        }

        /// <inheritdoc />
        public async Task SaveTokensAsync(AuthTokens tokens, CancellationToken cancellationToken = default)
        {
            // The null check sits outside the try, so the caller gets a plain
            // ArgumentNullException rather than a wrapped write error.
            if (tokens == null)
            {
                _logger.LogWarning("Attempted to save null tokens");
                throw new ArgumentNullException(nameof(tokens));
            }

            try
            {
                // Cancellation is checked once up front; nothing later in the method observes the
                // token.
                cancellationToken.ThrowIfCancellationRequested();

                var key = GetStorageKey(tokens);
                var tokensToStore = tokens;

                if (_options.EncryptTokens)
                {
                    // Checking the key here makes a missing key fail before anything is stored.
                    // The TokenStorageException thrown below passes through the wrapping catch
                    // because of that catch's filter.
                    if (string.IsNullOrWhiteSpace(_options.EncryptionKey))
                    {
                        var errorMessage = "Encryption key is not configured";
                        _logger.LogError(errorMessage);
                        throw new TokenStorageException(errorMessage, "ENCRYPTION_KEY_MISSING");
                    }

                    tokensToStore = await EncryptTokensAsync(tokens);
                    _logger.LogDebug("Tokens encrypted successfully for user {UserId}", tokens.UserId);
                }

                // Replacement is unconditional: the update lambda ignores the old value, so the
                // last save for a key wins.
                _tokenStore.AddOrUpdate(key, tokensToStore, (k, old) => tokensToStore);
                // When saves for different keys run concurrently, whichever assignment lands last
                // decides which entry GetTokensAsync returns.
                _currentKey = key;

                _logger.LogInformation("Tokens saved successfully for user {UserId}, service {ServiceId}, expires at {ExpiresAt}",
                    tokens.UserId,
                    tokens.ServiceId,
                    tokens.ExpiresAtDateTime);

                // Nothing here really awaits, so the method completes synchronously.
                await Task.CompletedTask;
            }
            catch (OperationCanceledException)
            {
                // This branch must come before the general one. OperationCanceledException is not
                // a TokenStorageException, so it would otherwise be wrapped as a write error.
                _logger.LogWarning("SaveTokensAsync operation was cancelled");
                throw;
            }
            catch (Exception ex) when (ex is not TokenStorageException)
            {
                _logger.LogError(ex, "Failed to save tokens for user {UserId}", tokens?.UserId);
                throw TokenStorageException.WriteError(ex);
            }
        }

        /// <inheritdoc />
        public async Task<AuthTokens?> GetTokensAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The entry saved last comes first (the default key before any save), then any
                // stored entry, in no defined order, because ConcurrentDictionary has no ordering.
                if (!_tokenStore.TryGetValue(_currentKey ?? _defaultKey, out var tokens))
                {
                    // Values returns a snapshot, so adds or removes on other threads do not
                    // disturb this lookup.
                    tokens = _tokenStore.Values.FirstOrDefault();
                    if (tokens == null)
                    {
                        _logger.LogDebug("No tokens found in storage");
                        return null;
                    }
                }

                // With encryption on, stored entries hold ciphertext. A decrypted copy is
                // returned, and the stored entry is left unchanged.
                if (_options.EncryptTokens)
                {
                    tokens = await DecryptTokensAsync(tokens);
                    _logger.LogDebug("Tokens decrypted successfully");
                }

                // Expired tokens are still returned with only a warning; callers such as
                // HasValidTokensAsync decide what expiry means.
                if (tokens.IsExpired)
                {
                    _logger.LogWarning("Retrieved tokens are expired for user {UserId}", tokens.UserId);
                }

                _logger.LogDebug("Tokens retrieved successfully for user {UserId}", tokens.UserId);
                return tokens;
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("GetTokensAsync operation was cancelled");
                throw;
            }
            catch (Exception ex) when (ex is not TokenStorageException)
            {
                // TokenStorageException instances are rethrown unchanged; any other failure
                // becomes a read error.
                _logger.LogError(ex, "Failed to retrieve tokens");
                throw TokenStorageException.ReadError(ex);
            }
        }

        /// <inheritdoc />
        public async Task UpdateTokensAsync(AuthTokens tokens, CancellationToken cancellationToken = default)
        {
            if (tokens == null)
            {
                _logger.LogWarning("Attempted to update with null tokens");
                throw new ArgumentNullException(nameof(tokens));
            }

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // This uses the same key scheme as SaveTokensAsync. Updating tokens whose user or
                // service id changed therefore writes a new entry and leaves the old one in place.
                var key = GetStorageKey(tokens);
                var tokensToStore = tokens;

                // Unlike SaveTokensAsync, there is no missing-key check here. A blank key goes
                // straight to EncryptTokensAsync, and any failure there is reported as an
                // encryption error.
                if (_options.EncryptTokens)
                {
                    tokensToStore = await EncryptTokensAsync(tokens);
                    _logger.LogDebug("Tokens encrypted successfully for update");
                }

                _tokenStore.AddOrUpdate(key, tokensToStore, (k, old) => tokensToStore);
                // As in SaveTokensAsync, the updated entry becomes the one GetTokensAsync looks up
                // first.
                _currentKey = key;

                _logger.LogInformation("Tokens updated successfully for user {UserId}, new expiration: {ExpiresAt}",
                    tokens.UserId, tokens.ExpiresAtDateTime);

                await Task.CompletedTask;
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("UpdateTokensAsync operation was cancelled");
                throw;
            }
            catch (Exception ex) when (ex is not TokenStorageException)
            {
                _logger.LogError(ex, "Failed to update tokens for user {UserId}", tokens?.UserId);
                throw TokenStorageException.WriteError(ex);
            }
        }
        /// <inheritdoc />
        public async Task ClearTokensAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The loop runs over a copied key list. Keys added after the copy survive the
                // clear, and keys removed meanwhile by another thread are skipped without being
                // counted.
                var keysToRemove = new List<string>(_tokenStore.Keys);
                var removedCount = 0;

                foreach (var key in keysToRemove)
                {
                    if (_tokenStore.TryRemove(key, out _))
                    {
                        removedCount++;
                        _logger.LogDebug("Removed tokens for key: {Key}", key);
                    }
                }

                // _currentKey is not reset. After a clear, GetTokensAsync finds nothing under that
                // key, falls back to an empty value list and returns null.
                _logger.LogInformation("Cleared {Count} token entries from storage", removedCount);
                await Task.CompletedTask;
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("ClearTokensAsync operation was cancelled");
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to clear tokens from storage");
                // This catch has no filter, so any exception, including a TokenStorageException,
                // is wrapped in a new one.
                throw new TokenStorageException("Failed to clear tokens", ex);
            }
        }

        /// <inheritdoc />
        public async Task<bool> HasValidTokensAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Both the check above and the one inside GetTokensAsync throw
                // OperationCanceledException, which the filter below lets through.
                var tokens = await GetTokensAsync(cancellationToken);

                if (tokens == null)
                {
                    _logger.LogDebug("No tokens found during validation check");
                    return false;
                }

                // This is stricter than expiry alone: both strings must also be non-blank. For
                // example, a valid access token with an empty refresh token and a future expiry
                // gives false.
                var isValid = !string.IsNullOrWhiteSpace(tokens.AccessToken) &&
                              !string.IsNullOrWhiteSpace(tokens.RefreshToken) &&
                              !tokens.IsExpired;

                _logger.LogDebug("Token validation check result: {IsValid}, IsExpired: {IsExpired}",
                    isValid, tokens.IsExpired);

                return isValid;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any other failure, including a decryption error raised by GetTokensAsync, is
                // logged and reported as invalid tokens rather than thrown.
                _logger.LogError(ex, "Error occurred while checking token validity");
                return false;
            }
        }

        /// <inheritdoc />
        public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var tokens = await GetTokensAsync(cancellationToken);

                if (tokens == null)
                {
                    _logger.LogDebug("No tokens found when getting access token");
                    return null;
                }

                if (tokens.IsExpired)
                {
                    // The expired token is still returned, and this warning is the only sign of
                    // it, so callers must check expiry themselves.
                    _logger.LogWarning("Access token is expired");
                }

                _logger.LogDebug("Access token retrieved successfully");
                return tokens.AccessToken;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Failed to retrieve access token");
                return null;
            }
        }

        /// <inheritdoc />
        public async Task<string?> GetRefreshTokenAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var tokens = await GetTokensAsync(cancellationToken);

                if (tokens == null)
                {
                    _logger.LogDebug("No tokens found when getting refresh token");
                    return null;
                }

                _logger.LogDebug("Refresh token retrieved successfully");
                return tokens.RefreshToken;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // As with the access token, a failure returns null and does not throw; a cancellation
                // is rethrown.
                _logger.LogError(ex, "Failed to retrieve refresh token");
                return null;
            }
        }

        /// <summary>
        /// Generates a storage key based on user and service identifiers
        /// </summary>
        /// <param name="tokens">Authentication tokens</param>
        /// <returns>Storage key</returns>
        private string GetStorageKey(AuthTokens tokens)
        {
            // Example: KeyPrefix "tokens", UserId "u1" and no ServiceId give "tokens:u1:default".
            // A null, empty or whitespace UserId gives the shared "default" key, whatever the
            // service id.
            if (!string.IsNullOrWhiteSpace(tokens?.UserId))
            {
                return $"{_options.KeyPrefix}:{tokens.UserId}:{tokens.ServiceId ?? "default"}";
            }

            return _defaultKey;
        }

        /// <summary>
        /// Encrypts authentication tokens
        /// </summary>
        /// <param name="tokens">Tokens to encrypt</param>
        /// <returns>Encrypted tokens</returns>
        private async Task<AuthTokens> EncryptTokensAsync(AuthTokens tokens)
        {
            try
            {
                // Task.FromResult only wraps a synchronous result, so encryption runs on the
                // calling thread. Only the two token strings are encrypted, and only these six
                // properties are copied into the new object.
                return await Task.FromResult(new AuthTokens
                {
                    AccessToken = CryptographyHelper.Encrypt(tokens.AccessToken, _options.EncryptionKey!),
                    RefreshToken = CryptographyHelper.Encrypt(tokens.RefreshToken, _options.EncryptionKey!),
                    ExpiresAt = tokens.ExpiresAt,
                    UserId = tokens.UserId,
                    ServiceId = tokens.ServiceId,
                    OrganizationId = tokens.OrganizationId
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to encrypt tokens");
                // Any exception from the helper is logged and replaced by an encryption error, so
                // callers see a single error kind for every encryption failure.
                throw TokenStorageException.EncryptionError(ex);
            }
        }

        /// <summary>
        /// Decrypts authentication tokens
        /// </summary>
        /// <param name="encryptedTokens">Encrypted tokens</param>
        /// <returns>Decrypted tokens</returns>
        private async Task<AuthTokens> DecryptTokensAsync(AuthTokens encryptedTokens)
        {
            try
            {
                // This mirrors EncryptTokensAsync field for field, so a property that method does
                // not copy is also absent after a round trip.
                return await Task.FromResult(new AuthTokens
                {
                    AccessToken = CryptographyHelper.Decrypt(encryptedTokens.AccessToken, _options.EncryptionKey!),
                    RefreshToken = CryptographyHelper.Decrypt(encryptedTokens.RefreshToken, _options.EncryptionKey!),
                    ExpiresAt = encryptedTokens.ExpiresAt,
                    UserId = encryptedTokens.UserId,
                    ServiceId = encryptedTokens.ServiceId,
                    OrganizationId = encryptedTokens.OrganizationId
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to decrypt tokens");
                // A failed decryption leaves the stored entry in place until it is overwritten or
                // cleared.
                throw TokenStorageException.DecryptionError(ex);
            }
        }
    }
}
