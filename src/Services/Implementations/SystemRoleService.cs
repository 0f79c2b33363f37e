/*
 * Wraps a generated gRPC client for managing system roles, their permissions and their links to
 * services. Each public method builds a contract request, sends it through RetryHelper with a
 * fresh deadline taken from the configured OperationTimeout, and turns the reply into a client
 * result model, using AutoMapper for role and permission payloads. A reply with Success false
 * comes back as an unsuccessful result rather than an exception. An RpcException is logged and
 * translated by MapRpcException into the client's exception types, and any other exception is
 * wrapped in AuthClientException. The instance keeps no per-call state: the four read-only
 * dependencies set in the constructor are the only shared state.
 */
using Grpc.Core;
using AutoMapper;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using AuthServer.Contracts;
using AuthClient.Configuration;
using AuthClient.Models.Role;
using AuthClient.Models.Responses;
using AuthClient.Services.Interfaces;
using AuthClient.Helpers;
using AuthClient.Exceptions;
using AuthClient.Models.Common;
using TwoFactorAuthType = AuthClient.Models.Common.TwoFactorAuthType;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Сервис для работы с системными ролями (для Super Admin)
/// </summary>
public class SystemRoleService : ISystemRoleService
{
    /// <summary>
    /// Generated stub that every public method calls, once per attempt, inside the lambda handed to
    /// RetryHelper.
    /// </summary>
    private readonly AuthServer.Contracts.SystemRoleService.SystemRoleServiceClient _grpcClient;
    /// <summary>
    /// Read on every call: OperationTimeout sets each attempt's deadline and is also what the
    /// timeout exception reports, and Retry is passed unchanged to RetryHelper.
    /// </summary>
    private readonly AuthClientOptions _options;
    private readonly ILogger<SystemRoleService> _logger;
    /// <summary>
    /// Converts contract role and permission messages into RoleInfo and PermissionInfo; the
    /// field-by-field rules come from the registered AutoMapper configuration, not from this class.
    /// </summary>
    private readonly IMapper _mapper;

    public SystemRoleService(
        AuthServer.Contracts.SystemRoleService.SystemRoleServiceClient grpcClient,
        IOptions<AuthClientOptions> options,
        ILogger<SystemRoleService> logger,
        IMapper mapper)
    {
        // Each dependency is checked here, so a missing registration fails when the service is
        // constructed rather than on its first call.
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        // The null-conditional access throws when either the options wrapper or its Value is null,
        // so _options is never null after construction.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    public async Task<RoleResult> CreateSystemRoleAsync(
        string name,
        string? description,
        string code,
        bool twoFactorEnabled = false,
        TwoFactorAuthType twoFactorType = TwoFactorAuthType.Disabled,
        int twoFactorPeriodDays = 0,
        string[]? permissionIds = null,
        CancellationToken cancellationToken = default)
    {
        // Both catch blocks below only handle exceptions from this try block; the failure replies
        // inside it are returned as results, not thrown.
        try
        {
            _logger.LogInformation("Создание системной роли: {Name} ({Code})", name, code);

            // Description falls back to an empty string because generated protobuf string setters
            // reject null. The TwoFactorType cast is numeric, so it depends on the client enum and
            // the contract enum sharing underlying values; a value not defined in the contract
            // enum is sent as a bare number.
            var request = new CreateSystemRoleRequest
            {
                Name = name,
                Description = description ?? string.Empty,
                Code = code,
                TwoFactorEnabled = twoFactorEnabled,
                TwoFactorType = (AuthServer.Contracts.TwoFactorAuthType)twoFactorType,
                TwoFactorPeriodDays = twoFactorPeriodDays
            };

            // PermissionIds is a repeated field that starts empty, so a null array and an empty
            // array both send a role with no permissions attached.
            if (permissionIds != null)
            {
                request.PermissionIds.AddRange(permissionIds);
            }

            // The deadline is computed inside the lambda, so each time it runs the attempt gets
            // the full OperationTimeout from its own start. For example, with a 10-second timeout,
            // an attempt that starts 12 seconds into the call still gets 10 seconds. Creation is
            // the only method here that retries through
            // RetryHelper.ShouldRetryNonIdempotentGrpcError; every other method uses the local
            // ShouldRetryGrpcError.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.CreateSystemRoleAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            // A refusal reported by the server ends here with Success false, the server's message
            // and no Role, so callers must check Success instead of relying on exceptions.
            if (!response.Success)
            {
                _logger.LogWarning("Создание системной роли не удалось: {Message}", response.Message);
                return new RoleResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // A successful reply that carries no Role still yields Success true, with Role left
            // null. In that case the log line below records a null id.
            var roleInfo = response.Role != null ? _mapper.Map<RoleInfo>(response.Role) : null;

            _logger.LogInformation("Системная роль успешно создана: {RoleId}", roleInfo?.Id);

            return new RoleResult
            {
                Success = true,
                Message = response.Message,
                Role = roleInfo
            };
        }
        catch (RpcException ex)
        {
            // An exception thrown inside a catch block is not caught by the sibling catch below,
            // so the mapped exception reaches the caller as is and is not wrapped a second time.
            _logger.LogError(ex, "gRPC ошибка при создании системной роли");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            // Any other exception raised in the try block is wrapped in AuthClientException with
            // the original kept as the inner exception. This covers failures from the mapper and
            // from RetryHelper itself.
            _logger.LogError(ex, "Неожиданная ошибка при создании системной роли");
            throw new AuthClientException("Ошибка создания системной роли", ex);
        }
    }

    /// <summary>
    /// Fetches one system role by id. It follows the same flow and result shape as creation, except
    /// that retries use ShouldRetryGrpcError.
    /// </summary>
    public async Task<RoleResult> GetSystemRoleAsync(
        string systemRoleId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение системной роли: {SystemRoleId}", systemRoleId);

            var request = new GetSystemRoleRequest
            {
                RoleId = systemRoleId
            };

            // Retries go through ShouldRetryGrpcError, so a gRPC failure is sent again only for
            // the five status codes listed there. Every other status code is passed at once to
            // MapRpcException below.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetSystemRoleAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            // An unsuccessful reply carries only the server's message. Role stays null, exactly as
            // in the creation failure path.
            if (!response.Success)
            {
                _logger.LogWarning("Получение системной роли не удалось: {Message}", response.Message);
                return new RoleResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // Mapping happens only when a Role is present, so a reply without one gives a
            // successful result whose Role is null.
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
            _logger.LogError(ex, "gRPC ошибка при получении системной роли");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении системной роли");
            throw new AuthClientException("Ошибка получения системной роли", ex);
        }
    }

    /// <summary>
    /// Same flow as GetSystemRoleAsync, except that the role is looked up by its code through
    /// GetSystemRoleByCodeRequest.
    /// </summary>
    public async Task<RoleResult> GetSystemRoleByCodeAsync(
        string code,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение системной роли по коду: {Code}", code);

            var request = new GetSystemRoleByCodeRequest
            {
                Code = code
            };

            // Uses the same retry predicate and per-attempt deadline as the lookup by id.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetSystemRoleByCodeAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Получение системной роли по коду не удалось: {Message}", response.Message);
                return new RoleResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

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
            _logger.LogError(ex, "gRPC ошибка при получении системной роли по коду");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении системной роли по коду");
            throw new AuthClientException("Ошибка получения системной роли по коду", ex);
        }
    }

    /// <summary>
    /// Sends only the fields the caller supplies for the 2FA settings. Name and description are
    /// always sent, with null turned into an empty string; whatever the server does with an empty
    /// name is decided on its side.
    /// </summary>
    public async Task<RoleResult> UpdateSystemRoleAsync(
        string systemRoleId,
        string? name,
        string? description,
        bool? twoFactorEnabled = null,
        TwoFactorAuthType? twoFactorType = null,
        int? twoFactorPeriodDays = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Обновление системной роли: {SystemRoleId}", systemRoleId);

            // A null 2FA argument leaves its optional field unset, so the server keeps the role's
            // current value.
            var request = new UpdateSystemRoleRequest
            {
                RoleId = systemRoleId,
                Name = name ?? string.Empty,
                Description = description ?? string.Empty
            };
            if (twoFactorEnabled.HasValue) request.TwoFactorEnabled = twoFactorEnabled.Value;
            // This is the same numeric enum cast as in creation, applied only when a type was
            // given.
            if (twoFactorType.HasValue) request.TwoFactorType = (AuthServer.Contracts.TwoFactorAuthType)twoFactorType.Value;
            if (twoFactorPeriodDays.HasValue) request.TwoFactorPeriodDays = twoFactorPeriodDays.Value;

            // Unlike creation, an update is retried through ShouldRetryGrpcError. An attempt that
            // fails with one of its transient codes sends the same request object again.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.UpdateSystemRoleAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Обновление системной роли не удалось: {Message}", response.Message);
                return new RoleResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            var roleInfo = response.Role != null ? _mapper.Map<RoleInfo>(response.Role) : null;

            // The log records the requested id, not the id in the returned role.
            _logger.LogInformation("Системная роль успешно обновлена: {SystemRoleId}", systemRoleId);

            return new RoleResult
            {
                Success = true,
                Message = response.Message,
                Role = roleInfo
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при обновлении системной роли");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при обновлении системной роли");
            throw new AuthClientException("Ошибка обновления системной роли", ex);
        }
    }

    /// <summary>
    /// Sends DeactivateSystemRoleRequest through DeactivateSystemRoleAsync on the stub, the same
    /// request and RPC that DeactivateSystemRoleAsync in this class uses. Calling either method
    /// therefore has the same effect on the server and writes the same log messages.
    /// </summary>
    public async Task<OperationResult> DeleteSystemRoleAsync(
        string systemRoleId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Деактивация системной роли: {SystemRoleId}", systemRoleId);

            var request = new DeactivateSystemRoleRequest
            {
                RoleId = systemRoleId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.DeactivateSystemRoleAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            // The server's Success and Message are copied through in both branches; only the log
            // level differs between them.
            if (!response.Success)
            {
                _logger.LogWarning("Деактивация системной роли не удалась: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Системная роль успешно деактивирована: {SystemRoleId}", systemRoleId);
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при деактивации системной роли");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при деактивации системной роли");
            throw new AuthClientException("Ошибка деактивации системной роли", ex);
        }
    }

    /// <summary>
    /// Mirrors the deactivation methods but sends ActivateSystemRoleRequest. A server refusal comes
    /// back as Success false, not as an exception.
    /// </summary>
    public async Task<OperationResult> ActivateSystemRoleAsync(
        string systemRoleId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Активация системной роли: {SystemRoleId}", systemRoleId);

            var request = new ActivateSystemRoleRequest
            {
                RoleId = systemRoleId
            };

            // Same per-attempt deadline and ShouldRetryGrpcError predicate as the other
            // single-role calls.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.ActivateSystemRoleAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Активация системной роли не удалась: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Системная роль успешно активирована: {SystemRoleId}", systemRoleId);
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при активации системной роли");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при активации системной роли");
            throw new AuthClientException("Ошибка активации системной роли", ex);
        }
    }

    /// <summary>
    /// Identical in request, RPC, retry predicate and result shape to DeleteSystemRoleAsync above.
    /// </summary>
    public async Task<OperationResult> DeactivateSystemRoleAsync(
        string systemRoleId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Деактивация системной роли: {SystemRoleId}", systemRoleId);

            var request = new DeactivateSystemRoleRequest
            {
                RoleId = systemRoleId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.DeactivateSystemRoleAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Деактивация системной роли не удалась: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Системная роль успешно деактивирована: {SystemRoleId}", systemRoleId);
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при деактивации системной роли");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при деактивации системной роли");
            throw new AuthClientException("Ошибка деактивации системной роли", ex);
        }
    }

    /// <summary>
    /// page (1-based) and pageSize are sent to the server, which returns that page; TotalCount
    /// counts all system roles.
    /// </summary>
    public async Task<RolesListResult> ListSystemRolesAsync(
        int page = 1,
        int pageSize = 50,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение списка системных ролей");

            // page and pageSize are forwarded without checks, so a value such as 0 or a negative
            // page is left for the server to accept or reject.
            var request = new GetAllSystemRolesRequest
            {
                Page = page,
                PageSize = pageSize
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetAllSystemRolesAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            // response.Success is not consulted here. Whenever the call itself does not throw, the
            // method returns Success true with a fixed English message. An empty Roles field
            // yields an empty list, not null.
            var roles = response.Roles.Select(r => _mapper.Map<RoleInfo>(r)).ToList();

            _logger.LogInformation("Получено {Count} системных ролей", roles.Count);

            // Page and PageSize echo the caller's arguments rather than values from the reply.
            // TotalCount is the server's figure, so for a page of 50 out of 120 roles Roles holds
            // 50 entries and TotalCount is 120.
            return new RolesListResult
            {
                Success = true,
                Message = "System roles retrieved successfully",
                Roles = roles,
                TotalCount = response.TotalCount,
                Page = page,
                PageSize = pageSize
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении списка системных ролей");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении списка системных ролей");
            throw new AuthClientException("Ошибка получения списка системных ролей", ex);
        }
    }

    /// <summary>
    /// Links one permission to one system role. The server's verdict comes back in OperationResult,
    /// and only transport-level failures throw.
    /// </summary>
    public async Task<OperationResult> AssignPermissionToSystemRoleAsync(
        string roleId,
        string permissionId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Назначение разрешения {PermissionId} системной роли {RoleId}", permissionId, roleId);

            var request = new AssignPermissionToSystemRoleRequest
            {
                RoleId = roleId,
                PermissionId = permissionId
            };

            // The assignment is retried through ShouldRetryGrpcError like the other calls, so a
            // transient failure leads to the same request being sent again.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.AssignPermissionToSystemRoleAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Назначение разрешения не удалось: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Разрешение успешно назначено");
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при назначении разрешения");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при назначении разрешения");
            throw new AuthClientException("Ошибка назначения разрешения", ex);
        }
    }

    /// <summary>
    /// Unlinks one permission from a system role. It has the same result handling as the
    /// assignment: Success and Message are copied straight from the reply.
    /// </summary>
    public async Task<OperationResult> RemovePermissionFromSystemRoleAsync(
        string roleId,
        string permissionId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Удаление разрешения {PermissionId} у системной роли {RoleId}", permissionId, roleId);

            var request = new RemovePermissionFromSystemRoleRequest
            {
                RoleId = roleId,
                PermissionId = permissionId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.RemovePermissionFromSystemRoleAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Удаление разрешения не удалось: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Разрешение успешно удалено");
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при удалении разрешения");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при удалении разрешения");
            throw new AuthClientException("Ошибка удаления разрешения", ex);
        }
    }

    /// <summary>
    /// Fetches every permission of a role in one call; no paging parameters are sent.
    /// </summary>
    public async Task<PermissionsListResult> GetSystemRolePermissionsAsync(
        string roleId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение разрешений системной роли: {RoleId}", roleId);

            var request = new GetSystemRolePermissionsRequest
            {
                RoleId = roleId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetSystemRolePermissionsAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            // Each contract permission is mapped individually, so an empty reply yields an empty
            // list.
            var permissions = response.Permissions.Select(p => _mapper.Map<PermissionInfo>(p)).ToList();

            _logger.LogInformation("Получено {Count} разрешений", permissions.Count);

            // As with the role list, Success is always true here when no exception is thrown.
            // TotalCount is simply the size of this reply, so three returned permissions give
            // TotalCount 3.
            return new PermissionsListResult
            {
                Success = true,
                Message = "Permissions retrieved successfully",
                Permissions = permissions,
                TotalCount = permissions.Count
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении разрешений системной роли");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении разрешений системной роли");
            throw new AuthClientException("Ошибка получения разрешений системной роли", ex);
        }
    }

    /// <summary>
    /// Links a system role to a service by id. A refusal comes back as Success false carrying the
    /// server's message.
    /// </summary>
    public async Task<OperationResult> AssignSystemRoleToServiceAsync(
        string roleId,
        string serviceId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Назначение системной роли {RoleId} сервису {ServiceId}", roleId, serviceId);

            var request = new AssignSystemRoleToServiceRequest
            {
                RoleId = roleId,
                ServiceId = serviceId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.AssignSystemRoleToServiceAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Назначение системной роли сервису не удалось: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Системная роль успешно назначена сервису");
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при назначении системной роли сервису");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при назначении системной роли сервису");
            throw new AuthClientException("Ошибка назначения системной роли сервису", ex);
        }
    }

    /// <summary>
    /// Removes the link between a system role and a service. It has the same retry predicate and
    /// result handling as the assignment above.
    /// </summary>
    public async Task<OperationResult> RemoveSystemRoleFromServiceAsync(
        string roleId,
        string serviceId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Удаление связи системной роли {RoleId} с сервисом {ServiceId}", roleId, serviceId);

            var request = new RemoveSystemRoleFromServiceRequest
            {
                RoleId = roleId,
                ServiceId = serviceId
            };

            // The deadline is recomputed for each attempt, exactly as in every other call in this
            // class.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.RemoveSystemRoleFromServiceAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Удаление связи системной роли с сервисом не удалось: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Связь системной роли с сервисом успешно удалена");
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при удалении связи системной роли с сервисом");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при удалении связи системной роли с сервисом");
            throw new AuthClientException("Ошибка удаления связи системной роли с сервисом", ex);
        }
    }

    #region Helper Methods

    /// <summary>
    /// Used as the retry predicate by every method except creation. An RpcException is retried only
    /// for Unavailable, DeadlineExceeded, ResourceExhausted, Aborted and Internal, and any other
    /// status, such as NotFound or PermissionDenied, returns false at once. Any exception that is
    /// not an RpcException is judged by RetryHelper.IsTransientError.
    /// </summary>
    private bool ShouldRetryGrpcError(Exception exception)
    {
        if (exception is RpcException rpcEx)
        {
            return rpcEx.StatusCode switch
            {
                StatusCode.Unavailable or
                StatusCode.DeadlineExceeded or
                StatusCode.ResourceExhausted or
                StatusCode.Aborted or
                StatusCode.Internal => true,
                _ => false
            };
        }

        return RetryHelper.IsTransientError(exception);
    }

    /// <summary>
    /// Translates a status code into a client exception, for the RPC of any method here. NotFound
    /// and AlreadyExists always produce the role-specific messages, including for permission and
    /// service calls. InvalidArgument appends the status detail to a fixed prefix, so a detail of
    /// "bad code" ends up at the end of the message. DeadlineExceeded reports the configured
    /// OperationTimeout, not the time spent across retries. Only the Unavailable branch and the
    /// fallback pass ex along. Any unlisted code, for example Internal or Cancelled, becomes a
    /// ServerCommunicationException that includes the detail.
    /// </summary>
    private Exception MapRpcException(RpcException ex)
    {
        return ex.StatusCode switch
        {
            StatusCode.PermissionDenied => AuthorizationException.InsufficientPermissions(),
            StatusCode.NotFound => new AuthClientException("Системная роль не найдена"),
            StatusCode.AlreadyExists => new AuthClientException("Системная роль уже существует"),
            StatusCode.InvalidArgument => new AuthClientException("Некорректные параметры: " + ex.Status.Detail),
            StatusCode.Unavailable => ServerCommunicationException.ServerUnavailable(ex),
            StatusCode.DeadlineExceeded => ServerCommunicationException.Timeout(_options.OperationTimeout),
            StatusCode.Unauthenticated => new AuthenticationException("Требуется аутентификация"),
            _ => new ServerCommunicationException($"Ошибка сервера: {ex.Status.Detail}", ex)
        };
    }

    #endregion
}
