using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Models.Auth;
using AuthClient.Services.Interfaces;

namespace AuthClient.Services.Implementations
{
    /// <summary>
    /// Хранилище токенов, использующее системное защищенное хранилище (Linux Secret Service)
    /// </summary>
    public class SystemKeyStoreTokenStorage : ITokenStorage
    {
        /// <summary>
        /// Both the options and the logger are accepted but not stored, so KeyPrefix has no effect
        /// on this type.
        /// </summary>
        public SystemKeyStoreTokenStorage(IOptions<TokenStorageOptions> options, ILogger<SystemKeyStoreTokenStorage>? logger = null)
        {
        }

        public Task<AuthTokens?> GetTokensAsync(CancellationToken cancellationToken = default)
        {
            // Every method of this class throws PlatformNotSupportedException, whatever the
            // arguments, including null tokens.
            throw new PlatformNotSupportedException("Secret Service functionality is not yet implemented for Linux");
        }

        public Task SaveTokensAsync(AuthTokens tokens, CancellationToken cancellationToken = default)
        {
            // Throws before looking at tokens, so a null argument gives
            // PlatformNotSupportedException, not ArgumentNullException.
            throw new PlatformNotSupportedException("Secret Service functionality is not yet implemented for Linux");
        }

        public Task UpdateTokensAsync(AuthTokens tokens, CancellationToken cancellationToken = default)
        {
            throw new PlatformNotSupportedException("Secret Service functionality is not yet implemented for Linux");
        }

        public Task ClearTokensAsync(CancellationToken cancellationToken = default)
        {
            throw new PlatformNotSupportedException("Secret Service functionality is not yet implemented for Linux");
        }

        public Task<bool> HasValidTokensAsync(CancellationToken cancellationToken = default)
        {
            // Throws rather than returning false, so callers cannot use it as a check for stored
            // tokens.
            throw new PlatformNotSupportedException("Secret Service functionality is not yet implemented for Linux");
        }

        public Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default)
        {
            throw new PlatformNotSupportedException("Secret Service functionality is not yet implemented for Linux");
        }

        public Task<string?> GetRefreshTokenAsync(CancellationToken cancellationToken = default)
        {
            throw new PlatformNotSupportedException("Secret Service functionality is not yet implemented for Linux");
        }
    }
}
