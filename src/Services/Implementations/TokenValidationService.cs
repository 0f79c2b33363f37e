/*
 * Wraps the auth server's gRPC client with four calls: token validation, a single permission
 * check, listing a user's available services, and token metadata lookup. Each method builds a
 * protobuf request, sends it through RetryHelper with a per-attempt deadline taken from
 * AuthClientOptions, and turns the response into a client result type. A response flag that
 * reports failure becomes an error or invalid result, not an exception. ShouldRetryGrpcError
 * decides which failures are retried, RpcExceptions that escape are logged and converted by
 * MapRpcException, and any other exception is logged and wrapped in AuthClientException.
 */
using AuthClient.Services.Interfaces;
using AuthClient.Configuration;
using AuthClient.Models.Responses;
using AuthClient.Models.Auth;
using AuthClient.Exceptions;
using AuthClient.Models.Constants;
using AuthClient.Helpers;
using AuthServer.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Сервис для работы с токенами и проверкой разрешений
/// </summary>
public class TokenValidationService : ITokenValidationService
{
    private readonly AuthService.AuthServiceClient _grpcClient;
    /// <summary>
    /// Supplies OperationTimeout for every call's deadline and for the timeout error, plus the
    /// Retry settings handed to RetryHelper.
    /// </summary>
    private readonly AuthClientOptions _options;
    private readonly ILogger<TokenValidationService> _logger;

    /// <summary>
    /// Конструктор сервиса
    /// </summary>
    public TokenValidationService(AuthService.AuthServiceClient grpcClient, IOptions<AuthClientOptions> options, ILogger<TokenValidationService> logger)
    {
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        // options?.Value makes a null IOptions and a null Value fail with the same
        // ArgumentNullException.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Валидация токена
    /// </summary>
    public async Task<TokenValidationResult> ValidateTokenAsync(string accessToken, string? serviceId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Protobuf string fields do not accept null, so a missing serviceId is sent as an
            // empty string.
            var request = new ValidateTokenRequest
            {
                Token = accessToken,
                ServiceId = serviceId ?? string.Empty
            };

            // The deadline is computed inside the lambda, so each attempt gets its own window:
            // with an OperationTimeout of 5 s and three attempts, the whole call may last about 15
            // s plus whatever wait RetryHelper adds between attempts.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.ValidateTokenAsync(request, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // An invalid token is a normal result, not an exception; the response gives no reason
            // here, so the message is fixed.
            if (!response.IsValid)
            {
                return TokenValidationResult.CreateInvalid("Token is invalid");
            }

            // ToList copies the protobuf repeated fields into new lists that do not depend on the
            // response object.
            return TokenValidationResult.CreateValid(
                response.UserId,
                response.ServiceId,
                response.OrganizationId,
                response.Permissions.ToList(),
                response.Roles.ToList());
        }
        catch (Grpc.Core.RpcException ex)
        {
            // An exception thrown from this catch is not caught by the general catch below, so
            // mapped exceptions such as AuthenticationException reach the caller unwrapped.
            _logger.LogError(ex, "gRPC ошибка при валидации токена");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            // Reached by non-RPC failures, for example from building the request, creating the
            // result or RetryHelper itself; the original is kept as the inner exception.
            _logger.LogError(ex, "Неожиданная ошибка при валидации токена");
            throw new AuthClientException("Ошибка валидации токена", ex);
        }
    }

    /// <summary>
    /// Проверка разрешения пользователя
    /// </summary>
    public async Task<PermissionCheckResult> CheckPermissionAsync(string userId, string serviceId, string permissionCode, string? organizationId = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // A null organizationId becomes an empty string for the same protobuf reason as
            // serviceId in ValidateTokenAsync.
            var request = new CheckUserPermissionRequest
            {
                UserId = userId,
                ServiceId = serviceId,
                PermissionCode = permissionCode,
                OrganizationId = organizationId ?? string.Empty
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.CheckUserPermissionAsync(request, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Success is checked before HasPermission, so a failed check yields an error result
            // with PermissionCheckFailed and never a denial.
            if (!response.Success)
            {
                return PermissionCheckResult.CreateError(response.Message, ErrorCodes.PermissionCheckFailed);
            }

            // The server's message is carried into both the granted and the denied result.
            return response.HasPermission
                ? PermissionCheckResult.CreateGranted(response.Message)
                : PermissionCheckResult.CreateDenied(response.Message);
        }
        catch (Grpc.Core.RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при проверке разрешения");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при проверке разрешения");
            throw new AuthClientException("Ошибка проверки разрешения", ex);
        }
    }

    /// <summary>
    /// Получение доступных сервисов пользователя
    /// </summary>
    public async Task<UserServicesResult> GetUserAvailableServicesAsync(string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new GetUserAvailableServicesRequest
            {
                UserId = userId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetUserAvailableServicesAsync(request, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                return UserServicesResult.CreateError(response.Message, ErrorCodes.GetUserServicesFailed);
            }

            // Each service entry is mapped to UserServiceAccess, with its organization and role
            // collections copied into lists.
            var services = response.Services.Select(item => new UserServiceAccess
            {
                ServiceId = item.ServiceId,
                ServiceName = item.ServiceName,
                ServiceCode = item.ServiceCode,
                Organizations = item.Organizations.ToList(),
                Roles = item.Roles.ToList()
            }).ToList();

            // The requested userId is echoed into the result; the third argument is always an
            // empty string here.
            return UserServicesResult.CreateSuccess(services, userId, string.Empty, response.Message);
        }
        catch (Grpc.Core.RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении доступных сервисов пользователя");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении доступных сервисов пользователя");
            throw new AuthClientException("Ошибка получения доступных сервисов пользователя", ex);
        }
    }

    /// <summary>
    /// Получение информации о токене
    /// </summary>
    public async Task<TokenInfoResult> GetTokenInfoAsync(string tokenId, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new GetTokenInfoRequest
            {
                TokenId = tokenId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetTokenInfoAsync(request, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // When Success is false, an error result with the server message and
            // GetTokenInfoFailed is returned and response.Token is never read.
            if (!response.Success)
            {
                return TokenInfoResult.CreateError(response.Message, ErrorCodes.GetTokenInfoFailed);
            }

            // A LastUsed of 0, the protobuf default for an unset number, or any negative value
            // becomes null; the other fields are copied as given.
            var tokenInfo = new TokenInfo
            {
                TokenId = response.Token.TokenId,
                AccessTokenMasked = response.Token.AccessToken, 
                RefreshTokenMasked = response.Token.RefreshToken,
                ExpiresAt = response.Token.ExpiresAt,
                UserId = response.Token.UserId,
                Username = response.Token.Username,
                ServiceId = response.Token.ServiceId,
                ServiceName = response.Token.ServiceName,
                IsRevoked = response.Token.IsRevoked,
                CreateDate = response.Token.CreateDate,
                LastUsed = response.Token.LastUsed > 0 ? response.Token.LastUsed : null
            };

            return TokenInfoResult.CreateSuccess(tokenInfo, response.Message);
        }
        catch (Grpc.Core.RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении информации о токене");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении информации о токене");
            throw new AuthClientException("Ошибка получения информации о токене", ex);
        }
    }

    // Helper methods
    private bool ShouldRetryGrpcError(Exception exception)
    {
        // Five status codes count as transient, Internal among them; others such as
        // PermissionDenied or InvalidArgument stop retrying at once and are then mapped by
        // MapRpcException.
        if (exception is Grpc.Core.RpcException rpcEx)
        {
            return rpcEx.StatusCode switch
            {
                Grpc.Core.StatusCode.Unavailable => true,
                Grpc.Core.StatusCode.DeadlineExceeded => true,
                Grpc.Core.StatusCode.ResourceExhausted => true,
                Grpc.Core.StatusCode.Aborted => true,
                Grpc.Core.StatusCode.Internal => true,
                _ => false
            };
        }

        // Также проверяем стандартные сетевые ошибки
        return RetryHelper.IsTransientError(exception);
    }

    /// <summary>
    /// Returns the mapped exception instead of throwing it, so each catch block does the throw.
    /// Only Unavailable, Cancelled and unlisted codes pass the RpcException on. DeadlineExceeded
    /// reports the configured OperationTimeout rather than the server detail. InvalidArgument and
    /// unlisted codes include ex.Status.Detail in the message, and Cancelled becomes an
    /// OperationCanceledException.
    /// </summary>
    private Exception MapRpcException(Grpc.Core.RpcException ex)
    {
        return ex.StatusCode switch
        {
            Grpc.Core.StatusCode.PermissionDenied => AuthorizationException.InsufficientPermissions(),
            Grpc.Core.StatusCode.Unauthenticated => new AuthenticationException("Требуется аутентификация"),
            Grpc.Core.StatusCode.NotFound => new AuthClientException("Ресурс не найден"),
            Grpc.Core.StatusCode.InvalidArgument => new AuthClientException($"Некорректные параметры: {ex.Status.Detail}"),
            Grpc.Core.StatusCode.Unavailable => ServerCommunicationException.ServerUnavailable(ex),
            Grpc.Core.StatusCode.DeadlineExceeded => ServerCommunicationException.Timeout(_options.OperationTimeout),
            Grpc.Core.StatusCode.Cancelled => new OperationCanceledException("Operation was cancelled", ex),
            _ => new ServerCommunicationException($"Ошибка сервера: {ex.Status.Detail}", ex)
        };
    }
}
