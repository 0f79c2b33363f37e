/*
 * Exposes four Telegram user operations (fetch, update, deactivate and a paged list) by turning
 * each into a call on the auth server's gRPC Telegram client. Every operation takes the same path:
 * log, build the contract request, send it through RetryHelper with the configured retry settings
 * and ShouldRetryGrpcError as the retry predicate, then translate the reply into a client result.
 * A reply with Success false becomes a failed result object, not an exception. An RpcException
 * goes through MapRpcException, and any other exception is wrapped in AuthClientException. The
 * injected options supply both the retry settings and the deadline for each call.
 */
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Helpers;
using AuthClient.Models.Responses;
using AuthClient.Models.Telegram;
using AuthClient.Services.Interfaces;
using AutoMapper;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Реализация сервиса управления пользователями Telegram.
/// Contract types are written fully qualified: inside this namespace the simple name
/// TelegramService binds to this class, and UpdateTelegramUserRequest to the client model.
/// </summary>
public class TelegramService : ITelegramService
{
    private readonly AuthServer.Contracts.TelegramService.TelegramServiceClient _grpcClient;
    private readonly AuthClientOptions _options;
    private readonly ILogger<TelegramService> _logger;
    private readonly IMapper _mapper;

    /// <summary>
    /// Конструктор с внедрением зависимостей
    /// </summary>
    public TelegramService(
        AuthServer.Contracts.TelegramService.TelegramServiceClient grpcClient,
        IOptions<AuthClientOptions> options,
        ILogger<TelegramService> logger,
        IMapper mapper)
    {
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        // Both a null options wrapper and a null Value throw ArgumentNullException, because ?.
        // turns a null wrapper into null before ?? checks it.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    /// <inheritdoc />
    public async Task<TelegramUserResult> GetTelegramUserAsync(long telegramId, string serviceId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение пользователя Telegram: TelegramId={TelegramId}, ServiceId={ServiceId}",
                telegramId, serviceId);

            var request = new AuthServer.Contracts.GetTelegramUserRequest
            {
                TelegramId = telegramId,
                ServiceId = serviceId
            };

            // The deadline is computed inside the delegate, so each run of it gets a fresh window
            // of OperationTimeout from that moment rather than sharing one deadline across
            // attempts. The same cancellation token goes to both the gRPC call and the retry
            // helper.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetTelegramUserAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // A failure reported by the server in the reply body is returned as a result with
            // Success false and no mapped user. It is not thrown and not mapped to an exception.
            if (!response.Success)
            {
                _logger.LogWarning("Получение пользователя Telegram не удалось: {Message}", response.Message);
                return new TelegramUserResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // This relies on the injected IMapper having a map from the contract user type to
            // TelegramUser. If it has none, Map throws, and the general catch below wraps that
            // error in AuthClientException.
            var user = _mapper.Map<TelegramUser>(response.User);

            _logger.LogInformation("Пользователь Telegram {TelegramId} получен", telegramId);

            return new TelegramUserResult
            {
                Success = true,
                Message = response.Message,
                User = user
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении пользователя Telegram {TelegramId}", telegramId);
            // The mapped exception is thrown from inside a catch clause, so the sibling catch
            // (Exception) below does not see it and it is not wrapped a second time.
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            // Any non-gRPC failure, such as a mapping error, lands here. The original exception is
            // kept as the inner exception of the AuthClientException.
            _logger.LogError(ex, "Неожиданная ошибка при получении пользователя Telegram {TelegramId}", telegramId);
            throw new AuthClientException("Ошибка получения пользователя Telegram", ex);
        }
    }

    /// <inheritdoc />
    public async Task<TelegramUserResult> UpdateTelegramUserAsync(UpdateTelegramUserRequest request, string serviceId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Обновление пользователя Telegram: TelegramId={TelegramId}, ServiceId={ServiceId}",
                request.TelegramId, serviceId);

            // Protobuf string fields cannot hold null, so absent values are sent as empty strings.
            var grpcRequest = new AuthServer.Contracts.UpdateTelegramUserRequest
            {
                TelegramId = request.TelegramId,
                ServiceId = serviceId,
                Username = request.Username ?? string.Empty,
                FirstName = request.FirstName ?? string.Empty,
                LastName = request.LastName ?? string.Empty,
                LanguageCode = request.LanguageCode ?? string.Empty,
                PhoneNumber = request.PhoneNumber ?? string.Empty,
                IsPremium = request.IsPremium
            };

            // The request object is built once, outside the delegate, so every retry attempt sends
            // identical content.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.UpdateTelegramUserAsync(
                    grpcRequest,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Обновление пользователя Telegram не удалось: {Message}", response.Message);
                return new TelegramUserResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            var user = _mapper.Map<TelegramUser>(response.User);

            _logger.LogInformation("Пользователь Telegram {TelegramId} обновлен", request.TelegramId);

            // The returned user is the one mapped from the server's reply, not the request the
            // caller sent, so it reflects whatever the server stored.
            return new TelegramUserResult
            {
                Success = true,
                Message = response.Message,
                User = user
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при обновлении пользователя Telegram");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при обновлении пользователя Telegram");
            throw new AuthClientException("Ошибка обновления пользователя Telegram", ex);
        }
    }

    /// <inheritdoc />
    public async Task<OperationResult> DeactivateTelegramUserAsync(string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Деактивация пользователя Telegram: UserId={UserId}", userId);

            var request = new AuthServer.Contracts.DeactivateTelegramUserRequest
            {
                UserId = userId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.DeactivateTelegramUserAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // The outcome only chooses the log level here. Unlike the other operations, both
            // branches fall through to the same result object.
            if (!response.Success)
            {
                _logger.LogWarning("Деактивация пользователя Telegram не удалась: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Пользователь Telegram {UserId} деактивирован", userId);
            }

            // Success and Message mirror the server reply directly. A refusal by the server
            // therefore returns normally with Success false.
            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при деактивации пользователя Telegram {UserId}", userId);
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при деактивации пользователя Telegram {UserId}", userId);
            throw new AuthClientException("Ошибка деактивации пользователя Telegram", ex);
        }
    }

    /// <inheritdoc />
    public async Task<TelegramUserListResult> ListTelegramUsersAsync(bool? isActive = null, int page = 1, int pageSize = 50, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение списка пользователей Telegram: isActive={IsActive}, page={Page}, pageSize={PageSize}",
                isActive, page, pageSize);

            // Page and pageSize are not checked on the client. Values such as 0 or a negative
            // number are sent to the server as given.
            var request = new AuthServer.Contracts.ListTelegramUsersRequest
            {
                Page = page,
                PageSize = pageSize
            };

            // The activity filter is sent only when given; otherwise every user is listed.
            if (isActive.HasValue)
                request.IsActive = isActive.Value;

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.ListTelegramUsersAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Получение списка пользователей Telegram не удалось: {Message}", response.Message);
                return new TelegramUserListResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // The mapper converts the whole repeated field at once, so an empty server page yields
            // an empty list rather than null.
            var users = _mapper.Map<List<TelegramUser>>(response.Users);

            _logger.LogInformation("Получено {Count} пользователей Telegram из {TotalCount}", users.Count, response.TotalCount);

            // Page and PageSize echo the caller's arguments, while TotalCount comes from the
            // server. For example, page=2 and pageSize=50 with a server TotalCount of 120 returns
            // at most 50 users, reported as Page=2, PageSize=50, TotalCount=120.
            return new TelegramUserListResult
            {
                Success = true,
                Message = response.Message,
                Users = users,
                TotalCount = response.TotalCount,
                Page = page,
                PageSize = pageSize
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении списка пользователей Telegram");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении списка пользователей Telegram");
            throw new AuthClientException("Ошибка получения списка пользователей Telegram", ex);
        }
    }

    /// <summary>
    /// Проверяет, следует ли повторить попытку при gRPC ошибке
    /// </summary>
    private static bool ShouldRetryGrpcError(Exception exception)
    {
        // Only transport-level statuses are retried; other non-gRPC exceptions use RetryHelper's
        // own transient check.
        if (exception is RpcException rpcEx)
        {
            // Only these three statuses allow another attempt. A NotFound or InvalidArgument reply
            // returns false, so it fails on the first try and reaches MapRpcException unchanged.
            return rpcEx.StatusCode switch
            {
                StatusCode.Unavailable => true,
                StatusCode.DeadlineExceeded => true,
                StatusCode.ResourceExhausted => true,
                _ => false
            };
        }

        // This handles exceptions raised outside the gRPC status path, for example by the HTTP
        // transport or the helper itself.
        return RetryHelper.IsTransientError(exception);
    }

    /// <summary>
    /// Конвертирует gRPC ошибку в соответствующее исключение клиента
    /// </summary>
    private Exception MapRpcException(RpcException ex)
    {
        // Each status becomes a client exception type. For example, NotFound becomes
        // AuthClientException with a fixed message, InvalidArgument carries the server's status
        // detail, and DeadlineExceeded reports the configured OperationTimeout. Any status not
        // listed, such as Internal or Cancelled, falls to ServerCommunicationException, which
        // includes the detail and keeps the RpcException as its inner exception.
        return ex.StatusCode switch
        {
            StatusCode.PermissionDenied => AuthorizationException.InsufficientPermissions(),
            StatusCode.NotFound => new AuthClientException("Пользователь Telegram не найден"),
            StatusCode.InvalidArgument => new AuthClientException($"Некорректные параметры: {ex.Status.Detail}"),
            StatusCode.Unavailable => ServerCommunicationException.ServerUnavailable(ex),
            StatusCode.DeadlineExceeded => ServerCommunicationException.Timeout(_options.OperationTimeout),
            StatusCode.Unauthenticated => new AuthenticationException("Требуется аутентификация"),
            _ => new ServerCommunicationException($"Ошибка сервера: {ex.Status.Detail}", ex)
        };
    }
}
