/*
 * Wraps the generated gRPC client for organization roles behind IOrganizationRoleService. Each
 * public method logs the call, builds a request message, sends it through RetryHelper with a
 * deadline computed per attempt, and maps the reply into an SDK result type, using AutoMapper for
 * role data. An RpcException that escapes the retry loop is converted to an SDK exception by
 * MapRpcException, and any other exception is wrapped in AuthClientException, so callers see only
 * SDK exception types. The options, logger and mapper are set once in the constructor and only
 * read afterwards, so no per-call state is kept between methods.
 */
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Models.Requests;
using AuthClient.Models.Responses;
using AuthClient.Models.Role;
using AuthClient.Services.Interfaces;
using AuthClient.Helpers;
using AuthServer.Contracts;
using AutoMapper;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Реализация сервиса управления организационными ролями через gRPC клиент
/// </summary>
public class OrganizationRoleService : IOrganizationRoleService
{
    private readonly AuthServer.Contracts.OrganizationRoleService.OrganizationRoleServiceClient _grpcClient;
    /// <summary>
    /// Supplies OperationTimeout, used as the per-attempt deadline and in the timeout exception,
    /// and Retry, the policy passed to every RetryHelper call.
    /// </summary>
    private readonly AuthClientOptions _options;
    private readonly ILogger<OrganizationRoleService> _logger;
    private readonly IMapper _mapper;

    /// <summary>
    /// Инициализирует новый экземпляр OrganizationRoleService
    /// </summary>
    /// <param name="grpcClient">gRPC клиент для сервиса организационных ролей</param>
    /// <param name="options">Настройки клиента</param>
    /// <param name="logger">Логгер</param>
    /// <exception cref="ArgumentNullException">Если любой из параметров равен null</exception>
    public OrganizationRoleService(
        AuthServer.Contracts.OrganizationRoleService.OrganizationRoleServiceClient grpcClient,
        IOptions<AuthClientOptions> options,
        ILogger<OrganizationRoleService> logger,
        IMapper mapper)
    {
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        // A null options wrapper and a null Value both end up throwing ArgumentNullException for
        // options, so _options is never null after construction.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    /// <inheritdoc />
    public async Task<RoleResult> CreateOrganizationRoleAsync(
        string name, 
        string description, 
        string organizationId,
        int twoFactorType = 0,
        CancellationToken cancellationToken = default)
    {
        // The catch order matters: an exception thrown inside the RpcException handler is not
        // caught by the general handler below, so a mapped SDK exception reaches the caller as is.
        try
        {
            _logger.LogInformation("Создание организационной роли: {Name} для организации {OrganizationId}",
                name, organizationId);

            // Code and TwoFactorPeriodDays are always sent empty or zero. The int is cast straight
            // to the enum, so 0 gives TwoFactorEnabled false, while 2 gives TwoFactorEnabled true
            // and TwoFactorType (TwoFactorAuthType)2, whether or not that value is defined.
            var request = new CreateGlobalOrganizationRoleRequest
            {
                Name = name,
                Description = description ?? string.Empty,
                Code = string.Empty,
                TwoFactorEnabled = twoFactorType != 0,
                TwoFactorType = (TwoFactorAuthType)twoFactorType,
                TwoFactorPeriodDays = 0,
                OrganizationId = organizationId
            };

            // Creation uses RetryHelper's non-idempotent predicate instead of
            // ShouldRetryGrpcError, which the other methods use. The deadline is built inside the
            // lambda, so each attempt gets its own window: with OperationTimeout of 30 s, each
            // attempt may run up to 30 s, and the whole call can run longer across retries.
            var response = await RetryHelper.ExecuteWithRetryAsync(async () =>
                await _grpcClient.CreateGlobalOrganizationRoleAsync(
                    request,
                    headers: null,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken).ConfigureAwait(false);

            // A reply with Success false is reported as a failed RoleResult carrying the server
            // message, not as an exception; Role is left unset.
            if (!response.Success)
            {
                _logger.LogWarning("Создание организационной роли не удалось: {Message}", response.Message);
                return new RoleResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // A successful reply without a role still yields Success true with Role null, and the
            // log line below then records a null Id.
            var roleInfo = response.Role != null ? _mapper.Map<RoleInfo>(response.Role) : null;

            _logger.LogInformation("Организационная роль успешно создана: {RoleId}", roleInfo?.Id);

            return new RoleResult
            {
                Success = true,
                Message = response.Message,
                Role = roleInfo
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при создании организационной роли");
            // MapRpcException converts the status code into an SDK exception; its result is thrown
            // here, and the original RpcException is kept only in the log entry.
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при создании организационной роли");
            // Catches everything that is not an RpcException, including a cancellation raised
            // through cancellationToken, so callers receive AuthClientException with the original
            // exception as its inner exception.
            throw new AuthClientException("Ошибка создания организационной роли", ex);
        }
    }

    /// <inheritdoc />
    public async Task<RoleResult> GetOrganizationRoleAsync(
        string organizationRoleId, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение организационной роли: {OrganizationRoleId}", organizationRoleId);

            var request = new GetOrganizationRoleRequest
            {
                RoleId = organizationRoleId
            };

            // Reads use ShouldRetryGrpcError, so only the transient status codes listed there
            // cause another attempt; NotFound, for example, fails at once.
            var response = await RetryHelper.ExecuteWithRetryAsync(async () =>
                await _grpcClient.GetOrganizationRoleAsync(
                    request,
                    headers: null,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Получение организационной роли не удалось: {Message}", response.Message);
                return new RoleResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // Same mapping as in creation: an unsuccessful reply has already returned above, and a
            // missing role gives a successful result with Role null.
            var roleInfo = response.Role != null ? _mapper.Map<RoleInfo>(response.Role) : null;

            return new RoleResult
            {
                Success = true,
                Message = response.Message,
                Role = roleInfo
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении организационной роли");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении организационной роли");
            throw new AuthClientException("Ошибка получения организационной роли", ex);
        }
    }

    /// <inheritdoc />
    public async Task<RoleResult> UpdateOrganizationRoleAsync(
        string organizationRoleId, 
        string? name, 
        string? description,
        int? twoFactorType = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Обновление организационной роли: {OrganizationRoleId}", organizationRoleId);

            // Null name and description are sent as empty strings rather than left unset, unlike
            // the 2FA fields handled below.
            var request = new UpdateOrganizationRoleRequest
            {
                RoleId = organizationRoleId,
                Name = name ?? string.Empty,
                Description = description ?? string.Empty,
                TwoFactorPeriodDays = 0
            };
            // A null twoFactorType leaves the optional 2FA fields unset, so the server keeps the
            // role's current 2FA setting.
            if (twoFactorType.HasValue)
            {
                // Inside this branch twoFactorType has a value, so the lifted comparison is the
                // same as Value != 0: 0 disables 2FA, and any other number enables it with that
                // number cast to the enum.
                request.TwoFactorEnabled = twoFactorType != 0;
                request.TwoFactorType = (TwoFactorAuthType)twoFactorType.Value;
            }

            // Update is retried with the same transient-error rule as the reads, so a request may
            // reach the server more than once if an attempt times out after the server applied it.
            var response = await RetryHelper.ExecuteWithRetryAsync(async () =>
                await _grpcClient.UpdateOrganizationRoleAsync(
                    request,
                    headers: null,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Обновление организационной роли не удалось: {Message}", response.Message);
                return new RoleResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            var roleInfo = response.Role != null ? _mapper.Map<RoleInfo>(response.Role) : null;

            _logger.LogInformation("Организационная роль успешно обновлена: {OrganizationRoleId}", organizationRoleId);

            return new RoleResult
            {
                Success = true,
                Message = response.Message,
                Role = roleInfo
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при обновлении организационной роли");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при обновлении организационной роли");
            throw new AuthClientException("Ошибка обновления организационной роли", ex);
        }
    }

    /// <inheritdoc />
    public async Task<OperationResult> DeleteOrganizationRoleAsync(
        string organizationRoleId, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Удаление организационной роли: {OrganizationRoleId}", organizationRoleId);

            var request = new DeactivateOrganizationRoleRequest
            {
                RoleId = organizationRoleId
            };

            // Sends DeactivateOrganizationRoleRequest through DeactivateOrganizationRoleAsync, the
            // same request and RPC used by DeactivateOrganizationRoleAsync in this class.
            var response = await RetryHelper.ExecuteWithRetryAsync(async () =>
                await _grpcClient.DeactivateOrganizationRoleAsync(
                    request,
                    headers: null,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Success and failure are only logged differently; both paths return the server's
            // Success flag and Message unchanged in the OperationResult below.
            if (!response.Success)
            {
                _logger.LogWarning("Удаление организационной роли не удалось: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Организационная роль успешно удалена: {OrganizationRoleId}", organizationRoleId);
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при удалении организационной роли");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при удалении организационной роли");
            throw new AuthClientException("Ошибка удаления организационной роли", ex);
        }
    }

    /// <inheritdoc />
    public async Task<OperationResult> ActivateOrganizationRoleAsync(
        string organizationRoleId, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Активация организационной роли: {OrganizationRoleId}", organizationRoleId);

            var request = new ActivateOrganizationRoleRequest
            {
                RoleId = organizationRoleId
            };

            // Apart from the request type and the RPC called, activation follows the same pattern
            // as deactivation: one retried call, then the server flag and message are copied into
            // an OperationResult.
            var response = await RetryHelper.ExecuteWithRetryAsync(async () =>
                await _grpcClient.ActivateOrganizationRoleAsync(
                    request,
                    headers: null,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Активация организационной роли не удалась: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Организационная роль успешно активирована: {OrganizationRoleId}", organizationRoleId);
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при активации организационной роли");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при активации организационной роли");
            throw new AuthClientException("Ошибка активации организационной роли", ex);
        }
    }

    /// <inheritdoc />
    public async Task<OperationResult> DeactivateOrganizationRoleAsync(
        string organizationRoleId, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Деактивация организационной роли: {OrganizationRoleId}", organizationRoleId);

            var request = new DeactivateOrganizationRoleRequest
            {
                RoleId = organizationRoleId
            };

            // Same call as the delete method: one retried DeactivateOrganizationRoleAsync with a
            // fresh deadline for each attempt.
            var response = await RetryHelper.ExecuteWithRetryAsync(async () =>
                await _grpcClient.DeactivateOrganizationRoleAsync(
                    request,
                    headers: null,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Деактивация организационной роли не удалась: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Организационная роль успешно деактивирована: {OrganizationRoleId}", organizationRoleId);
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при деактивации организационной роли");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при деактивации организационной роли");
            throw new AuthClientException("Ошибка деактивации организационной роли", ex);
        }
    }

    /// <inheritdoc />
    public async Task<RolesListResult> ListOrganizationRolesAsync(
        string organizationId,
        int page = 1,
        int pageSize = 50,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение списка организационных ролей: organizationId={OrganizationId}, page={Page}, pageSize={PageSize}",
                organizationId, page, pageSize);

            var request = new GetOrganizationRolesRequest
            {
                OrganizationId = organizationId,
                Page = page,
                PageSize = pageSize
            };

            // page and pageSize are passed to the server exactly as the caller gave them, with
            // defaults of 1 and 50.
            var response = await RetryHelper.ExecuteWithRetryAsync(async () =>
                await _grpcClient.GetOrganizationRolesAsync(
                    request,
                    headers: null,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Each role in the reply is mapped separately; an empty Roles collection gives an
            // empty list, not null.
            var roles = response.Roles.Select(role => _mapper.Map<RoleInfo>(role)).ToList();

            _logger.LogInformation("Получено {Count} организационных ролей из {TotalCount}",
                roles.Count, response.TotalCount);

            // Success is always true here and Message is a fixed text. Page and PageSize repeat
            // the caller's input, while TotalCount comes from the server.
            return new RolesListResult
            {
                Success = true,
                Message = "Organization roles retrieved successfully",
                Roles = roles,
                TotalCount = response.TotalCount,
                Page = page,
                PageSize = pageSize
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении списка организационных ролей");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении списка организационных ролей");
            throw new AuthClientException("Ошибка получения списка организационных ролей", ex);
        }
    }

    /// <summary>
    /// Определяет, следует ли повторить операцию при ошибке gRPC
    /// </summary>
    private bool ShouldRetryGrpcError(Exception exception)
    {
        // These five status codes are treated as transient and cause another attempt; any other
        // status, such as InvalidArgument or PermissionDenied, is returned to the caller at once.
        if (exception is RpcException rpcEx)
        {
            return rpcEx.StatusCode switch
            {
                StatusCode.Unavailable => true,
                StatusCode.DeadlineExceeded => true,
                StatusCode.Internal => true,
                StatusCode.Aborted => true,
                StatusCode.ResourceExhausted => true,
                _ => false
            };
        }

        // Exceptions that are not gRPC errors are judged by RetryHelper's general transient-error
        // check.
        return RetryHelper.IsTransientError(exception);
    }

    /// <summary>
    /// Маппинг gRPC ошибок на исключения SDK
    /// </summary>
    private Exception MapRpcException(RpcException ex)
    {
        // PermissionDenied, Unauthenticated and Unavailable become dedicated exception types.
        // NotFound and AlreadyExists use fixed messages without the server detail, while
        // InvalidArgument and all other codes include Status.Detail. DeadlineExceeded reports the
        // configured OperationTimeout, not the time actually spent across retries.
        return ex.StatusCode switch
        {
            StatusCode.PermissionDenied => AuthorizationException.InsufficientPermissions(),
            StatusCode.NotFound => new AuthClientException("Организационная роль не найдена"),
            StatusCode.AlreadyExists => new AuthClientException("Организационная роль уже существует"),
            StatusCode.InvalidArgument => new AuthClientException($"Некорректные параметры: {ex.Status.Detail}"),
            StatusCode.Unauthenticated => new AuthenticationException("Требуется аутентификация"),
            StatusCode.Unavailable => ServerCommunicationException.ServerUnavailable(ex),
            StatusCode.DeadlineExceeded => ServerCommunicationException.Timeout(_options.OperationTimeout),
            _ => new ServerCommunicationException($"Ошибка сервера: {ex.Status.Detail}", ex)
        };
    }
}
