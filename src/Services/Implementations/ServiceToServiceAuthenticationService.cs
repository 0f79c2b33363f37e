/*
 * Obtains and caches the access token this service presents to the auth server over gRPC, and asks
 * that server whether another service's token may reach a target service. GetServiceTokenAsync
 * returns the cached token while its JWT expiry is more than five minutes away. Otherwise, under a
 * single-slot semaphore, it re-checks, tries the stored refresh token, and falls back to a login
 * with the configured credentials, with SaveTokens writing the shared token fields.
 * RefreshServiceTokenNowAsync clears the access token under that semaphore and must release it
 * before calling GetServiceTokenAsync, which takes it again. ValidateAccessFromTokenAsync keeps no
 * state and turns replies and errors into result objects.
 */
using AuthClient.Configuration;
using AuthServer.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.IdentityModel.Tokens.Jwt;
using AuthClient.Services.Interfaces;
using AuthClient.Exceptions;
using AuthClient.Extensions;

namespace AuthClient.Services.Implementations;

/// <inheritdoc />
public class ServiceToServiceAuthenticationService : IServiceToServiceAuthenticationService
{
    private readonly AuthService.AuthServiceClient _authClient;
    private readonly IOptions<AuthClientOptions> _options;
    private readonly ILogger<ServiceToServiceAuthenticationService> _logger;

    /// <summary>
    /// Volatile so that the lock-free read at the top of GetServiceTokenAsync sees the latest token
    /// written under the lock by SaveTokens or RefreshServiceTokenNowAsync.
    /// </summary>
    private volatile string? _currentServiceToken;
    /// <summary>
    /// Survives forced refreshes: RefreshServiceTokenNowAsync clears only the access token, so the
    /// next fetch still tries this refresh token before a full login.
    /// </summary>
    private volatile string? _currentRefreshToken; // Токен для обновления
    /// <summary>
    /// Read here only for log messages; every expiry decision comes from the JWT's own exp claim
    /// through IsTokenExpiringSoon.
    /// </summary>
    private DateTime _tokenExpiresAt;
    /// <summary>
    /// One slot, so only one caller at a time may refresh, log in or clear the token. SemaphoreSlim
    /// is not reentrant, so code holding it must never call GetServiceTokenAsync or it waits on
    /// itself forever.
    /// </summary>
    private readonly SemaphoreSlim _tokenRefreshLock = new(1, 1);

    public ServiceToServiceAuthenticationService(
        AuthService.AuthServiceClient authClient,
        IOptions<AuthClientOptions> options,
        ILogger<ServiceToServiceAuthenticationService> logger)
    {
        _authClient = authClient ?? throw new ArgumentNullException(nameof(authClient));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<string> GetServiceTokenAsync(CancellationToken cancellationToken = default)
    {
        var config = _options.Value;

        // 1. Проверяем кэшированный токен. It is read once, because RefreshServiceTokenNowAsync
        // may clear the field between the check and the return.
        var cachedToken = _currentServiceToken;
        // A null or empty token skips the fast path and goes straight to the lock.
        if (!string.IsNullOrEmpty(cachedToken))
        {
            // Проверяем, не истекает ли токен в ближайшие 5 минут
            if (!IsTokenExpiringSoon(cachedToken, TimeSpan.FromMinutes(5)))
            {
                _logger.LogDebug(
                    "Using cached service token, expires at {ExpiresAt}",
                    _tokenExpiresAt);
                return cachedToken;
            }
            
            // Falling through here means five minutes or less remain, and the near-expiry token is
            // not returned; the caller waits for the renewal below.
            _logger.LogInformation(
                "Service token is expiring soon ({ExpiresAt}), refreshing...",
                _tokenExpiresAt);
        }

        // 2. Блокируем для предотвращения параллельных запросов
        await _tokenRefreshLock.WaitAsync(cancellationToken);
        // Every exit from here, returns and throws alike, passes through the finally that releases
        // the semaphore.
        try
        {
            // 3. Еще раз проверяем после получения блокировки (может, другой поток уже обновил)
            if (!string.IsNullOrEmpty(_currentServiceToken) && 
                !IsTokenExpiringSoon(_currentServiceToken, TimeSpan.FromMinutes(5)))
            {
                // Another caller renewed the token while this one waited, so it is reused and no
                // second server call is made.
                return _currentServiceToken;
            }

            // 4. Пробуем обновить через RefreshToken (если есть)
            if (!string.IsNullOrEmpty(_currentRefreshToken))
            {
                // Only an Unauthenticated RpcException is absorbed and leads to the full login
                // below; any other RPC error leaves the method with the old tokens still stored. A
                // reply with Success false also falls through to login.
                try
                {
                    _logger.LogInformation("Refreshing service token using refresh token");
                    
                    var refreshRequest = new RefreshServiceTokenRequest
                    {
                        RefreshToken = _currentRefreshToken
                    };
                    
                    var response = await _authClient.RefreshServiceTokenAsync(
                        refreshRequest,
                        cancellationToken: cancellationToken);
                    
                    if (response.Success)
                    {
                        SaveTokens(response.AccessToken, response.RefreshToken, response.ExpiresAt);
                        _logger.LogInformation(
                            "Service token refreshed successfully, expires at {ExpiresAt}",
                            _tokenExpiresAt);
                        // SaveTokens has just assigned the field, so this returns the newly issued
                        // access token.
                        return _currentServiceToken!;
                    }
                    else
                    {
                        _logger.LogWarning("Failed to refresh service token: {Message}", response.Message);
                    }
                }
                catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.Unauthenticated)
                {
                    _logger.LogWarning("Refresh token is invalid, performing full authentication");
                }
            }

            // 5. Полная аутентификация (если нет refresh token или он невалиден)
            
            // Проверяем конфигурацию
            if (string.IsNullOrWhiteSpace(config.ServiceCode) || 
                string.IsNullOrWhiteSpace(config.ApiKey) || 
                string.IsNullOrWhiteSpace(config.ApiSecret))
            {
                // Credentials are checked only when a login is actually needed, so a service with
                // a working refresh token never reaches this throw.
                throw new InvalidOperationException(
                    "ServiceCode, ApiKey and ApiSecret are required for service authentication. " +
                    "Please configure AuthClientOptions properly.");
            }

            _logger.LogInformation("Authenticating service {ServiceCode}", config.ServiceCode);

            var request = new LoginServiceRequest
            {
                ServiceCode = config.ServiceCode,
                ApiKey = config.ApiKey,
                ApiSecret = config.ApiSecret
            };

            var authResponse = await _authClient.LoginServiceAsync(
                request,
                cancellationToken: cancellationToken);

            // A rejected login throws and leaves any previously stored tokens in place.
            if (!authResponse.Success)
            {
                var error = $"Service authentication failed: {authResponse.Message}";
                _logger.LogError(error);
                throw new AuthenticationException(error);
            }

            SaveTokens(authResponse.AccessToken, authResponse.RefreshToken, authResponse.ExpiresAt);

            _logger.LogInformation(
                "Service authenticated successfully as {ServiceCode}, expires at {ExpiresAt}",
                config.ServiceCode, _tokenExpiresAt);

            return _currentServiceToken!;
        }
        finally
        {
            _tokenRefreshLock.Release();
        }
    }

    /// <summary>
    /// Uses none of this service's own token state; it forwards the caller's token to the server.
    /// CacheUntil arrives as Unix seconds and is converted to UTC, so 3600 becomes one hour after
    /// the epoch. Every entry in Validations carries the overall IsAuthorized value rather than a
    /// per-permission answer.
    /// </summary>
    public async Task<Models.Responses.ServiceAccessValidationResult> ValidateAccessFromTokenAsync(
        string callingServiceToken,
        string targetServiceId,
        string requestId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new ValidateServiceAccessRequest
            {
                ServiceToken = callingServiceToken,
                TargetServiceId = targetServiceId,
                RequestId = requestId
            };

            var response = await _authClient.ValidateServiceAccessAsync(
                request,
                cancellationToken: cancellationToken);

            return new Models.Responses.ServiceAccessValidationResult
            {
                Success = response.IsAuthorized,
                ServiceId = targetServiceId,
                SourceServiceId = response.SourceServiceId,
                SourceServiceName = response.SourceServiceName,
                Permissions = response.Permissions.ToList(),
                CacheUntil = DateTimeOffset.FromUnixTimeSeconds(response.CacheUntil).UtcDateTime,
                Validations = response.Permissions.Select(p => new Models.ServiceToService.ServiceAccessValidation
                {
                    PermissionCode = p,
                    HasAccess = response.IsAuthorized
                }).ToList(),
                HasAllAccess = response.IsAuthorized,
                Message = response.Message
            };
        }
        catch (Grpc.Core.RpcException rpcEx)
        {
            // gRPC failures become a failed result carrying the status detail, so callers check
            // the result instead of catching.
            _logger.LogError(rpcEx, "gRPC error during service access validation");

            return new Models.Responses.ServiceAccessValidationResult
            {
                Success = false,
                Message = $"gRPC error: {rpcEx.Status.Detail}",
                HasAllAccess = false
            };
        }
        catch (Exception ex)
        {
            // Any other exception also yields a result, with a fixed message instead of the
            // exception text.
            _logger.LogError(ex, "Error during service access validation");

            return new Models.Responses.ServiceAccessValidationResult
            {
                IsAuthorized = false,
                Message = "Internal error during validation"
            };
        }
    }

    /// <inheritdoc />
    public bool IsTokenExpiringSoon(string token, TimeSpan threshold)
    {
        try
        {
            var handler = new JwtSecurityTokenHandler();
            // Strings that are not in JWT compact form count as expiring, which forces a refresh
            // or login.
            if (!handler.CanReadToken(token))
            {
                return true; // Невалидный токен считаем истекшим
            }

            var jwtToken = handler.ReadJwtToken(token);
            // Only the exp claim is read; the signature is not validated. With a five-minute
            // threshold a token expiring in four minutes gives 4 <= 5 and true, one expiring in
            // ten gives false, and an already expired token gives a negative span and true.
            return jwtToken.ValidTo - DateTime.UtcNow <= threshold;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error checking token expiry");
            return true; // При ошибке считаем, что токен нужно обновить
        }
    }

    /// <inheritdoc />
    public async Task<string> RefreshServiceTokenNowAsync(CancellationToken cancellationToken = default)
    {
        // Clearing under the lock keeps it from interleaving with a save in progress; the lock is
        // released before the call below because GetServiceTokenAsync acquires it again.
        await _tokenRefreshLock.WaitAsync(cancellationToken);
        try
        {
            _currentServiceToken = null;
        }
        finally
        {
            _tokenRefreshLock.Release();
        }

        // With the access token gone this goes to refresh-token or login, unless another caller
        // saved a new token after the release, in which case that token is returned.
        return await GetServiceTokenAsync(cancellationToken);
    }

    /// <summary>
    /// Called only while the semaphore is held, so both tokens are set before the next caller takes
    /// the lock. If a reply carries an empty refresh token, the next renewal skips the refresh step
    /// and performs a full login.
    /// </summary>
    private void SaveTokens(string accessToken, string refreshToken, long expiresAtUnix)
    {
        _currentServiceToken = accessToken;
        _currentRefreshToken = refreshToken;
        _tokenExpiresAt = TypeConversionExtensions.ToDateTime(expiresAtUnix);
        
        _logger.LogDebug(
            "Saved service tokens, expires at {ExpiresAt}",
            _tokenExpiresAt);
    }
}
