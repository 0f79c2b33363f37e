/*
 * Wraps the auth server's gRPC calls for password, Telegram, Telegram-plus-phone and API-key
 * sign-in, second-factor completion, logout, token refresh, password change and batch permission
 * checks, and returns result objects. Each public method builds a request and sends it through
 * RetryHelper, with a fresh deadline for each attempt taken from the options. Most methods turn an
 * unsuccessful response into an error result. On success they copy the response into AuthTokens
 * and hand those to the injected ITokenStorage. That storage is the shared state: sign-ins and
 * two-factor completion save to it, user refresh updates it, and logout clears it. gRPC failures
 * are logged and converted by MapRpcException, and any other exception is wrapped in
 * AuthClientException.
 */
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Helpers;
using AuthClient.Models.Auth;
using AuthClient.Models.Responses;
using AuthClient.Services.Interfaces;
using AuthClient.TokenManagement;
using AuthServer.Contracts;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Реализация сервиса аутентификации
/// </summary>
public class AuthenticationService : IAuthenticationService
{
    /// <summary>
    /// Generated gRPC client. Each public method calls one RPC on it, and only RetryHelper repeats
    /// that call.
    /// </summary>
    private readonly AuthService.AuthServiceClient _grpcClient;
    /// <summary>
    /// Session state shared across calls: sign-ins and CompleteTwoFactorAuthAsync save here,
    /// RefreshTokenAsync updates, and LogoutAsync clears. ChangePasswordAsync and
    /// ValidateServiceAccessBatchAsync never touch it.
    /// </summary>
    private readonly ITokenStorage _tokenStorage;
    /// <summary>
    /// Options snapshot taken once in the constructor. OperationTimeout sets each attempt's
    /// deadline and the value reported by the timeout exception. Retry is passed unchanged to every
    /// RetryHelper call.
    /// </summary>
    private readonly AuthClientOptions _options;
    private readonly ILogger<AuthenticationService> _logger;

    public AuthenticationService(
        AuthService.AuthServiceClient grpcClient,
        ITokenStorage tokenStorage,
        IOptions<AuthClientOptions> options,
        ILogger<AuthenticationService> logger)
    {
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        _tokenStorage = tokenStorage ?? throw new ArgumentNullException(nameof(tokenStorage));
        // The null-conditional means a null IOptions and a null Value inside it both end in
        // ArgumentNullException naming options. Value is read only here, so the service keeps the
        // settings it had when it was built.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Password sign-in. A successful result may still wait on a second factor: TwoFactorStatus
    /// then comes from ConvertTwoFactorStatus, and TwoFactorSessionId holds the session id that a
    /// caller passes to CompleteTwoFactorAuthAsync to obtain and store the tokens.
    /// </summary>
    public async Task<AuthenticationResult> LoginAsync(
        string username,
        string password,
        string serviceId,
        string? organizationId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Only the username and service are logged, never the password.
            _logger.LogInformation("Attempting login for user: {Username}, serviceId: {ServiceId}",
                username, serviceId);

            // The request is built once, outside the retry lambda, so every attempt sends the same
            // object. A null organizationId becomes an empty string because generated protobuf
            // string setters reject null.
            var request = new LoginUserRequest
            {
                Username = username,
                Password = password,
                ServiceId = serviceId,
                OrganizationId = organizationId ?? string.Empty
            };

            // The deadline is computed inside the lambda, so each attempt gets its own full
            // window. Example: with OperationTimeout at 10 s, a retry that starts 12 s after the
            // first attempt gets a deadline at 22 s, not 10 s. ShouldRetryGrpcError decides which
            // failures are sent again.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.LoginUserAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // A refusal from the server is not an exception. It becomes an error result carrying
            // the server's message and AUTH_LOGIN_FAILED, and storage is not written.
            if (!response.Success)
            {
                _logger.LogWarning("Login failed for user: {Username}, message: {Message}",
                    username, response.Message);
                return AuthenticationResult.CreateError(response.Message, "AUTH_LOGIN_FAILED");
            }

            // The null-conditional leaves TwoFactorSessionId null when the response has no
            // two-factor message, and ConvertTwoFactorStatus maps that same null to NotRequired.
            var tokens = new AuthTokens
            {
                AccessToken = response.AccessToken,
                RefreshToken = response.RefreshToken,
                ExpiresAt = response.ExpiresAt,
                UserId = response.UserId,
                ServiceId = response.ServiceId,
                OrganizationId = response.OrganizationId,
                TwoFactorStatus = ConvertTwoFactorStatus(response.TwoFactorStatus),
                TwoFactorSessionId = response.TwoFactorStatus?.SessionId
            };

            // Сохраняем токены. A sign-in that waits for a second factor carries no tokens yet (an
            // encrypting storage refuses an empty token); CompleteTwoFactorAuthAsync saves them.
            if (!string.IsNullOrEmpty(tokens.AccessToken))
                await _tokenStorage.SaveTokensAsync(tokens, cancellationToken).ConfigureAwait(false);

            // Tokens go through TokenHelper.MaskToken before logging. This success line and the
            // success result are also produced for a sign-in that still waits on a second factor,
            // with the status included.
            _logger.LogInformation("Login successful for user: {Username}, userId: {UserId}, accessToken: {AccessToken}, refreshToken: {RefreshToken}, twoFactorStatus: {TwoFactorStatus}",
                username, response.UserId, TokenHelper.MaskToken(response.AccessToken), TokenHelper.MaskToken(response.RefreshToken), tokens.TwoFactorStatus);

            return AuthenticationResult.CreateSuccess(tokens, "Login successful");
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC error during login for user: {Username}", username);
            // MapRpcException returns the mapped exception and this throw raises it. An exception
            // thrown inside one catch clause is not caught by a sibling clause, so the catch
            // (Exception) below does not wrap it again.
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during login for user: {Username}", username);
            // Any non-gRPC failure is wrapped here with the original as the inner exception. That
            // includes a failure from the token storage or from RetryHelper itself.
            throw new AuthClientException("Login failed due to unexpected error", ex);
        }
    }

    /// <summary>
    /// Signs in by Telegram id, with an optional password, organization and profile data. When
    /// Success is true the tokens are always saved, and no two-factor fields are copied from the
    /// response.
    /// </summary>
    public async Task<AuthenticationResult> LoginTelegramAsync(
        long telegramId,
        string serviceId,
        string? password = null,
        string? organizationId = null,
        TelegramUserInfo? telegramUserInfo = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Only whether a password was supplied is logged, as a boolean, never its value.
            _logger.LogInformation("Attempting Telegram login for telegramId: {TelegramId}, serviceId: {ServiceId}, withPassword: {WithPassword}",
                telegramId, serviceId, !string.IsNullOrEmpty(password));

            // Null optional arguments become empty strings, because the generated request's string
            // setters reject null.
            var request = new LoginTelegramRequest
            {
                TelegramId = telegramId,
                ServiceId = serviceId,
                OrganizationId = organizationId ?? string.Empty,
                Password = password ?? string.Empty
            };

            // Добавляем дополнительные данные о пользователе Telegram, если предоставлены
            if (telegramUserInfo != null)
            {
                // Each profile field falls back to an empty string for the same reason, and
                // IsPremium is copied as is. When telegramUserInfo is null, none of these fields
                // are set and the request keeps its defaults.
                request.FirstName = telegramUserInfo.FirstName ?? string.Empty;
                request.LastName = telegramUserInfo.LastName ?? string.Empty;
                request.Username = telegramUserInfo.Username ?? string.Empty;
                request.LanguageCode = telegramUserInfo.LanguageCode ?? string.Empty;
                request.IsPremium = telegramUserInfo.IsPremium;
            }

            // This uses the same retry pattern as LoginAsync: a per-attempt deadline and
            // ShouldRetryGrpcError.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.LoginTelegramAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Telegram login failed for telegramId: {TelegramId}, message: {Message}",
                    telegramId, response.Message);
                // A distinct error code lets callers tell a failed Telegram sign-in from a failed
                // password sign-in.
                return AuthenticationResult.CreateError(response.Message, "AUTH_TELEGRAM_LOGIN_FAILED");
            }

            var tokens = new AuthTokens
            {
                AccessToken = response.AccessToken,
                RefreshToken = response.RefreshToken,
                ExpiresAt = response.ExpiresAt,
                UserId = response.UserId,
                ServiceId = response.ServiceId,
                OrganizationId = response.OrganizationId
            };

            // Сохраняем токены
            await _tokenStorage.SaveTokensAsync(tokens, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Telegram login successful for telegramId: {TelegramId}, userId: {UserId}, accessToken: {AccessToken}, refreshToken: {RefreshToken}",
                telegramId, response.UserId, TokenHelper.MaskToken(response.AccessToken), TokenHelper.MaskToken(response.RefreshToken));

            return AuthenticationResult.CreateSuccess(tokens, "Telegram login successful");
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC error during Telegram login for telegramId: {TelegramId}", telegramId);
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during Telegram login for telegramId: {TelegramId}", telegramId);
            throw new AuthClientException("Telegram login failed due to unexpected error", ex);
        }
    }

    /// <summary>
    /// Asks the server to revoke the given access token; the token comes from the argument, not
    /// from storage. Local tokens are cleared on every path that reaches a storage call: after the
    /// RPC returns, whether it succeeded or not, and in both catch branches. The local session
    /// therefore ends even when the server call fails.
    /// </summary>
    public async Task<OperationResult> LogoutAsync(
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Attempting logout for token: {AccessToken}", TokenHelper.MaskToken(accessToken));

            var request = new LogoutRequest
            {
                AccessToken = accessToken
            };

            // Logout also retries through ShouldRetryGrpcError, so a timed-out revoke can be sent
            // more than once.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.LogoutAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Очищаем токены независимо от результата
            await _tokenStorage.ClearTokensAsync(cancellationToken).ConfigureAwait(false);

            // This runs only after storage has been cleared, so an AUTH_LOGOUT_FAILED result still
            // leaves the client signed out locally.
            if (!response.Success)
            {
                _logger.LogWarning("Logout failed: {Message}", response.Message);
                return OperationResult.CreateError(response.Message, "AUTH_LOGOUT_FAILED");
            }

            _logger.LogInformation("Logout successful");
            return OperationResult.CreateSuccess("Logout successful");
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC error during logout");
            // Очищаем токены даже при ошибке
            await _tokenStorage.ClearTokensAsync(cancellationToken).ConfigureAwait(false);
            // The clear runs before the mapped exception is thrown, so a caller catching it
            // already finds storage empty.
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during logout");
            // Очищаем токены даже при ошибке
            await _tokenStorage.ClearTokensAsync(cancellationToken).ConfigureAwait(false);
            throw new AuthClientException("Logout failed due to unexpected error", ex);
        }
    }

    /// <summary>
    /// Exchanges a refresh token for a new pair and writes it through UpdateTokensAsync.
    /// RefreshServiceTokenAsync calls the same RPC but writes through SaveTokensAsync. On
    /// AUTH_REFRESH_FAILED the stored tokens are left as they were.
    /// </summary>
    public async Task<AuthenticationResult> RefreshTokenAsync(
        string refreshToken,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Attempting token refresh for refreshToken: {RefreshToken}", TokenHelper.MaskToken(refreshToken));

            var request = new RefreshTokenRequest
            {
                RefreshToken = refreshToken
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.RefreshTokenAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Token refresh failed: {Message}", response.Message);
                return AuthenticationResult.CreateError(response.Message, "AUTH_REFRESH_FAILED");
            }

            // The response's RefreshToken replaces the one passed in. These tokens carry no
            // two-factor status.
            var tokens = new AuthTokens
            {
                AccessToken = response.AccessToken,
                RefreshToken = response.RefreshToken,
                ExpiresAt = response.ExpiresAt,
                UserId = response.UserId,
                ServiceId = response.ServiceId,
                OrganizationId = response.OrganizationId
            };

            // Обновляем токены
            await _tokenStorage.UpdateTokensAsync(tokens, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Token refresh successful, userId: {UserId}, new accessToken: {AccessToken}, new refreshToken: {RefreshToken}",
                response.UserId, TokenHelper.MaskToken(response.AccessToken), TokenHelper.MaskToken(response.RefreshToken));
            return AuthenticationResult.CreateSuccess(tokens, "Token refresh successful");
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC error during token refresh");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during token refresh");
            throw new AuthClientException("Token refresh failed due to unexpected error", ex);
        }
    }

    /// <summary>
    /// Changes a user's password on the server. The request carries the user id, both passwords and
    /// the service, and no token. Stored tokens are not read or changed.
    /// </summary>
    public async Task<OperationResult> ChangePasswordAsync(
        string userId,
        string currentPassword,
        string newPassword,
        string serviceId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Neither password is logged.
            _logger.LogInformation("Attempting password change for userId: {UserId}, serviceId: {ServiceId}",
                userId, serviceId);

            var request = new ChangePasswordRequest
            {
                UserId = userId,
                CurrentPassword = currentPassword,
                NewPassword = newPassword,
                ServiceId = serviceId
            };

            // This is the only call in the class that does not retry through ShouldRetryGrpcError.
            // Which failures are repeated here is decided by this RetryHelper predicate instead.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.ChangePasswordAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Password change failed for userId: {UserId}, message: {Message}",
                    userId, response.Message);
                return OperationResult.CreateError(response.Message, "AUTH_PASSWORD_CHANGE_FAILED");
            }

            _logger.LogInformation("Password change successful for userId: {UserId}", userId);
            return OperationResult.CreateSuccess("Password changed successfully");
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC error during password change for userId: {UserId}", userId);
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during password change for userId: {UserId}", userId);
            throw new AuthClientException("Password change failed due to unexpected error", ex);
        }
    }

    /// <summary>
    /// Signs in by pairing a Telegram id with a phone number, using the same build, retry,
    /// error-result and save steps as the other sign-ins. The log and exception texts here are in
    /// Russian, unlike the rest of the class.
    /// </summary>
    public async Task<AuthenticationResult> LoginByTelegramAndPhoneAsync(
        long telegramId,
        string phoneNumber,
        string serviceId,
        string? organizationId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The phone number is not logged, only the Telegram id and service.
            _logger.LogInformation("Попытка авторизации по Telegram и Phone: TelegramId={TelegramId}, ServiceId={ServiceId}",
                telegramId, serviceId);

            // The empty literal has the same effect as string.Empty elsewhere: the protobuf field
            // never receives null.
            var request = new LoginByTelegramAndPhoneRequest
            {
                TelegramId = telegramId,
                PhoneNumber = phoneNumber,
                ServiceId = serviceId,
                OrganizationId = organizationId ?? ""
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.LoginByTelegramAndPhoneAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Авторизация по Telegram и Phone не удалась: TelegramId={TelegramId}, Message={Message}",
                    telegramId, response.Message);
                return AuthenticationResult.CreateError(response.Message, "AUTH_TELEGRAM_PHONE_LOGIN_FAILED");
            }

            var tokens = new AuthTokens
            {
                AccessToken = response.AccessToken,
                RefreshToken = response.RefreshToken,
                ExpiresAt = response.ExpiresAt,
                UserId = response.UserId,
                ServiceId = response.ServiceId,
                OrganizationId = response.OrganizationId
            };

            // Сохраняем токены
            await _tokenStorage.SaveTokensAsync(tokens, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Успешная авторизация по Telegram и Phone: TelegramId={TelegramId}, UserId={UserId}, AccessToken={AccessToken}, RefreshToken={RefreshToken}",
                telegramId, response.UserId, TokenHelper.MaskToken(response.AccessToken), TokenHelper.MaskToken(response.RefreshToken));

            return AuthenticationResult.CreateSuccess(tokens, "Авторизация успешна");
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при авторизации по Telegram и Phone: TelegramId={TelegramId}", telegramId);
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при авторизации по Telegram и Phone: TelegramId={TelegramId}", telegramId);
            throw new AuthClientException("Авторизация по Telegram и Phone не удалась", ex);
        }
    }

    /// <summary>
    /// Signs in a calling service with an API key and secret instead of user credentials. On
    /// success the tokens go to the same storage that user sign-ins write to.
    /// </summary>
    public async Task<AuthenticationResult> LoginServiceAsync(
        string apiKey,
        string apiSecret,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The API key is masked with the helper used for tokens. The secret is never logged,
            // including in the failure and catch branches.
            _logger.LogInformation("Attempting service login with apiKey: {ApiKey}", TokenHelper.MaskToken(apiKey));

            var request = new LoginServiceRequest
            {
                ApiKey = apiKey,
                ApiSecret = apiSecret
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.LoginServiceAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Service login failed for apiKey: {ApiKey}, message: {Message}",
                    TokenHelper.MaskToken(apiKey), response.Message);
                return AuthenticationResult.CreateError(response.Message, "AUTH_SERVICE_LOGIN_FAILED");
            }

            var tokens = new AuthTokens
            {
                AccessToken = response.AccessToken,
                RefreshToken = response.RefreshToken,
                ExpiresAt = response.ExpiresAt,
                UserId = response.UserId,
                ServiceId = response.ServiceId,
                OrganizationId = response.OrganizationId
            };

            // Сохраняем токены
            await _tokenStorage.SaveTokensAsync(tokens, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Service login successful, serviceId: {ServiceId}, accessToken: {AccessToken}, refreshToken: {RefreshToken}",
                response.ServiceId, TokenHelper.MaskToken(response.AccessToken), TokenHelper.MaskToken(response.RefreshToken));

            return AuthenticationResult.CreateSuccess(tokens, "Service login successful");
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC error during service login for apiKey: {ApiKey}", TokenHelper.MaskToken(apiKey));
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during service login for apiKey: {ApiKey}", TokenHelper.MaskToken(apiKey));
            throw new AuthClientException("Service login failed due to unexpected error", ex);
        }
    }

    #region Two-Factor Authentication

    /// <summary>
    /// Second step after a LoginAsync whose result carried a TwoFactorSessionId. It sends the
    /// session id and code, and on success saves the tokens LoginAsync did not store. A rejected
    /// code gives Success and IsCompleted both false, with no Tokens.
    /// </summary>
    public async Task<CompleteTwoFactorResult> CompleteTwoFactorAuthAsync(
        string twoFactorSessionId,
        string verificationCode,
        string? organizationId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The session id is masked like a token before logging, and the verification code is
            // not logged.
            _logger.LogInformation("Attempting to complete 2FA for session: {SessionId}", TokenHelper.MaskToken(twoFactorSessionId));

            var request = new CompleteTwoFactorAuthRequest
            {
                SessionId = twoFactorSessionId,
                VerificationCode = verificationCode,
                OrganizationId = organizationId ?? string.Empty
            };

            // This uses the general ShouldRetryGrpcError, so a timed-out attempt is sent again
            // with the same session id and code.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.CompleteTwoFactorAuthAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("2FA completion failed: {Message}", response.Message);
                return new CompleteTwoFactorResult
                {
                    Success = false,
                    Message = response.Message,
                    IsCompleted = false
                };
            }

            // TwoFactorStatus is converted again from this response rather than carried over from
            // the first step.
            var tokens = new AuthTokens
            {
                AccessToken = response.AccessToken,
                RefreshToken = response.RefreshToken,
                ExpiresAt = response.ExpiresAt,
                UserId = response.UserId,
                ServiceId = response.ServiceId,
                OrganizationId = response.OrganizationId,
                TwoFactorStatus = ConvertTwoFactorStatus(response.TwoFactorStatus)
            };

            // Сохраняем токены
            await _tokenStorage.SaveTokensAsync(tokens, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("2FA completed successfully for session: {SessionId}", TokenHelper.MaskToken(twoFactorSessionId));

            // This success branch is the only one that fills Tokens.
            return new CompleteTwoFactorResult
            {
                Success = true,
                Message = "Two-factor authentication completed successfully",
                IsCompleted = true,
                Tokens = tokens
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC error during 2FA completion");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during 2FA completion");
            throw new AuthClientException("2FA completion failed due to unexpected error", ex);
        }
    }

    #endregion

    #region Service-to-Service Operations

    /// <summary>
    /// Checks in one call whether serviceId holds each listed permission. The response's success
    /// flag is not checked: any response that arrives becomes Success true, with per-permission
    /// entries and HasAllAccess taken from the server. Storage is neither read nor written.
    /// </summary>
    public async Task<ServiceAccessValidationResult> ValidateServiceAccessBatchAsync(
        string serviceId,
        List<string> permissionCodes,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // permissionCodes.Count runs inside the try. A null list therefore throws
            // NullReferenceException, which catch (Exception) wraps in AuthClientException.
            _logger.LogInformation("Validating service access batch for service: {ServiceId}, permissions: {Count}",
                serviceId, permissionCodes.Count);

            var request = new ValidateServiceAccessBatchRequest
            {
                TargetServiceId = serviceId
            };
            // PermissionCodes is a repeated protobuf field exposed as a read-only collection, so
            // it is filled with AddRange instead of assigned.
            request.PermissionCodes.AddRange(permissionCodes);

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.ValidateServiceAccessBatchAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);
            // Each map entry becomes one validation, and a false value gets the fixed reason
            // "Access denied". Example: {"orders.read": true, "orders.write": false} gives two
            // entries, the second with HasAccess false and DenialReason "Access denied". Entries
            // come from the response map, not from permissionCodes, so a code the server leaves
            // out gets no entry.
            var validationResults = response.PermissionsCheck.Select(kvp => new AuthClient.Models.ServiceToService.ServiceAccessValidation
            {
                PermissionCode = kvp.Key,
                HasAccess = kvp.Value,
                DenialReason = kvp.Value ? null : "Access denied"
            }).ToList();

            _logger.LogInformation("Service access batch validation completed: {ServiceId}, isAuthorized: {IsAuthorized}",
                serviceId, response.IsAuthorized);

            // HasAllAccess is the server's IsAuthorized as sent, not recomputed from
            // validationResults.
            return new ServiceAccessValidationResult
            {
                Success = true,
                Message = "Service access validation completed",
                ServiceId = serviceId,
                Validations = validationResults,
                HasAllAccess = response.IsAuthorized
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC error during service access batch validation");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during service access batch validation");
            throw new AuthClientException("Service access validation failed due to unexpected error", ex);
        }
    }

    /// <summary>
    /// Calls the same RefreshToken RPC as RefreshTokenAsync and returns the same
    /// AUTH_REFRESH_FAILED code on refusal. It differs in storing the new pair through
    /// SaveTokensAsync and in its log and exception wording.
    /// </summary>
    public async Task<AuthenticationResult> RefreshServiceTokenAsync(
        string refreshToken,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Attempting to refresh service token: {RefreshToken}", TokenHelper.MaskToken(refreshToken));

            var request = new RefreshTokenRequest
            {
                RefreshToken = refreshToken
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.RefreshTokenAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Service token refresh failed: {Message}", response.Message);
                return AuthenticationResult.CreateError(response.Message, "AUTH_REFRESH_FAILED");
            }

            var tokens = new AuthTokens
            {
                AccessToken = response.AccessToken,
                RefreshToken = response.RefreshToken,
                ExpiresAt = response.ExpiresAt,
                UserId = response.UserId,
                ServiceId = response.ServiceId,
                OrganizationId = response.OrganizationId
            };

            // Сохраняем обновлённые tokens
            await _tokenStorage.SaveTokensAsync(tokens, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Service token refreshed successfully");
            return AuthenticationResult.CreateSuccess(tokens, "Service token refreshed successfully");
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC error during service token refresh");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during service token refresh");
            throw new AuthClientException("Service token refresh failed due to unexpected error", ex);
        }
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Проверяет, следует ли повторить попытку при gRPC ошибке
    /// </summary>
    private bool ShouldRetryGrpcError(Exception exception)
    {
        // DeadlineExceeded, Aborted, ResourceExhausted, Internal and Unavailable are retried. Any
        // other status, such as Unauthenticated, PermissionDenied, InvalidArgument or Cancelled,
        // is not retried and reaches the caller's catch after one attempt.
        if (exception is RpcException rpcEx)
        {
            return rpcEx.StatusCode switch
            {
                StatusCode.DeadlineExceeded => true,
                StatusCode.Aborted => true,
                StatusCode.ResourceExhausted => true,
                StatusCode.Internal => true,
                StatusCode.Unavailable => true,
                _ => false
            };
        }

        // Non-gRPC exceptions are left to RetryHelper.IsTransientError to classify.
        return RetryHelper.IsTransientError(exception);
    }

    /// <summary>
    /// Конвертирует gRPC ошибку в соответствующее исключение клиента
    /// </summary>
    private Exception MapRpcException(RpcException ex)
    {
        // The friendly text and the GRPC_ code are used only by the Unauthenticated arm and the
        // fallback arm. Example: ResourceExhausted gives errorCode "GRPC_ResourceExhausted" and
        // falls to the fallback, producing ServerCommunicationException("Resource limit exceeded",
        // 8).
        var errorMessage = GetFriendlyErrorMessage(ex.StatusCode);
        var errorCode = $"GRPC_{ex.StatusCode}";

        // PermissionDenied, NotFound and Unauthenticated become AuthenticationException with the
        // server's detail. InvalidArgument puts the detail into the message. DeadlineExceeded
        // reports the configured OperationTimeout, not the time actually spent across retries.
        // Cancelled becomes OperationCanceledException with the RPC error as its inner exception,
        // so OperationCanceledException handlers catch it.
        return ex.StatusCode switch
        {
            StatusCode.PermissionDenied => new AuthenticationException(
                "Access denied", "AUTH_ACCESS_DENIED", ex.Status.Detail),

            StatusCode.NotFound => new AuthenticationException(
                "User or service not found", "AUTH_NOT_FOUND", ex.Status.Detail),

            StatusCode.InvalidArgument => new AuthClientException(
                "Invalid request: " + ex.Status.Detail, "AUTH_INVALID_REQUEST"),

            StatusCode.Unavailable => ServerCommunicationException.ServerUnavailable(ex),

            StatusCode.DeadlineExceeded => ServerCommunicationException.Timeout(_options.OperationTimeout),

            StatusCode.Cancelled => new OperationCanceledException("Operation was cancelled", ex),

            StatusCode.Unauthenticated => new AuthenticationException(errorMessage, errorCode, ex.Status.Detail),

            _ => new ServerCommunicationException(errorMessage, (int)ex.StatusCode)
            {
                ErrorCode = errorCode,
                ErrorDetails = ex.Status.Detail
            }
        };
    }

    #endregion

    /// <summary>
    /// Maps the protobuf two-factor message to the client enum in four cases. Null gives
    /// NotRequired. Required with a non-empty SessionId gives Required. Not required gives
    /// NotRequired. Required with an empty SessionId gives Pending. Every branch returns a value,
    /// so the nullable return is never null.
    /// </summary>
    private static Models.TwoFactor.TwoFactorStatus? ConvertTwoFactorStatus(AuthServer.Contracts.TwoFactorStatus? protoStatus)
    {
        // A response with no two-factor message counts as no second factor. This is why plain
        // sign-ins report NotRequired.
        if (protoStatus == null)
            return Models.TwoFactor.TwoFactorStatus.NotRequired;

        // Если в статусе есть SessionId и он установлен как Required, значит статус - Required
        if (protoStatus.Required && !string.IsNullOrEmpty(protoStatus.SessionId))
            return Models.TwoFactor.TwoFactorStatus.Required;

        // Если Required = false, значит 2FA не требуется
        if (!protoStatus.Required)
            return Models.TwoFactor.TwoFactorStatus.NotRequired;

        // По умолчанию возвращаем Pending (в ожидании кода)
        return Models.TwoFactor.TwoFactorStatus.Pending;
    }

    /// <summary>
    /// Covers every named gRPC status, OK included. The interpolated fallback handles values
    /// outside the enum: a status cast from 99 gives "Server error: 99".
    /// </summary>
    private string GetFriendlyErrorMessage(StatusCode statusCode)
    {
        return statusCode switch
        {
            StatusCode.OK => "Operation completed successfully",
            StatusCode.Cancelled => "Operation was cancelled",
            StatusCode.Unknown => "An unknown error occurred",
            StatusCode.InvalidArgument => "Invalid request parameters",
            StatusCode.DeadlineExceeded => "Request timeout",
            StatusCode.NotFound => "Resource not found",
            StatusCode.AlreadyExists => "Resource already exists",
            StatusCode.PermissionDenied => "Permission denied",
            StatusCode.ResourceExhausted => "Resource limit exceeded",
            StatusCode.FailedPrecondition => "Operation prerequisites not met",
            StatusCode.Aborted => "Operation was aborted",
            StatusCode.OutOfRange => "Value out of valid range",
            StatusCode.Unimplemented => "Operation not implemented",
            StatusCode.Internal => "Internal server error",
            StatusCode.Unavailable => "Service unavailable",
            StatusCode.DataLoss => "Data loss or corruption",
            StatusCode.Unauthenticated => "Authentication required",
            _ => $"Server error: {statusCode}"
        };
    }
}
