/*
 * Sends permission operations and role–permission links to a remote gRPC role service and turns
 * its replies into client result objects. Every public method builds a protobuf request and sends
 * it through RetryHelper with a fresh deadline for each attempt. Most methods then return a
 * failure result when the reply's Success flag is false, or map the returned proto permissions to
 * PermissionInfo with AutoMapper. Transport errors come back as exceptions: an RpcException is
 * translated by MapRpcException, and any other exception is wrapped in AuthClientException. Create
 * and delete retry under the shared non-idempotent rule, and the other calls use the wider local
 * ShouldRetryGrpcError.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Helpers;
using AuthClient.Models.Common;
using AuthClient.Models.Responses;
using AuthClient.Models.Role;
using AutoMapper;
using AuthServer.Contracts;
using Grpc.Core;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using AuthClient.Services.Interfaces;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Service for managing permissions
/// </summary>
public class PermissionService : IPermissionService
{
    /// <summary>
    /// Generated gRPC stub for the role service. Every call in this class goes through it inside a
    /// RetryHelper lambda.
    /// </summary>
    private readonly AuthServer.Contracts.RoleService.RoleServiceClient _grpcClient;
    /// <summary>
    /// Supplies OperationTimeout, used for each attempt's deadline and for the timeout exception,
    /// and Retry, passed to RetryHelper on every call.
    /// </summary>
    private readonly AuthClientOptions _options;
    private readonly ILogger<PermissionService> _logger;
    private readonly IMapper _mapper;

    /// <summary>
    /// Initializes a new instance of the <see cref="PermissionService"/> class.
    /// </summary>
    public PermissionService(
        AuthServer.Contracts.RoleService.RoleServiceClient grpcClient,
        IOptions<AuthClientOptions> options,
        ILogger<PermissionService> logger,
        IMapper mapper)
    {
        // The constructor guards reject missing dependencies at construction, so the methods below
        // never null-check these fields.
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        // Value is read once here, so later calls all use the options as they stood when the
        // service was built.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    /// <summary>
    /// Создает новое разрешение
    /// </summary>
    public async Task<PermissionResult> CreatePermissionAsync(
        string code,
        string name,
        string description,
        string serviceId,
        CancellationToken cancellationToken = default)
    {
        // A business failure reported in the reply comes back as a result with Success false. Only
        // transport or unexpected errors are thrown.
        try
        {
            _logger.LogInformation("Создание разрешения: {Code} для сервиса {ServiceId}", code, serviceId);

            // Protobuf string fields do not accept null, so description is coalesced to empty. A
            // null code, name or serviceId would fail at this point and reach the general catch
            // below as an AuthClientException.
            var request = new CreatePermissionRequest
            {
                Code = code,
                Name = name,
                Description = description ?? string.Empty,
                ServiceId = serviceId
            };

            // The deadline is computed inside the lambda, so each attempt gets its own full
            // window. With a 5-second OperationTimeout and three attempts, the call as a whole can
            // take longer than 5 seconds plus the retry delays.
            var response = await Helpers.RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    // The same request instance is resent on every attempt; a create is retried
                    // only when the server was unavailable, so one that reached the server before
                    // an Internal or DeadlineExceeded failure is not sent again.
                    return await _grpcClient.CreatePermissionAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken).ConfigureAwait(false);

            // A reply that arrives with Success false is not an exception. The server's message is
            // passed through, and Permission is left unset.
            if (!response.Success)
            {
                _logger.LogWarning("Создание разрешения не удалось: {Message}", response.Message);
                return new PermissionResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // A successful reply may carry no permission. The result then still reports success,
            // but Permission is null.
            var permission = response.Permission != null 
                ? _mapper.Map<PermissionInfo>(response.Permission)
                : null;

            // The log uses permission?.Id, so a successful reply without a permission logs a null
            // id rather than throwing.
            _logger.LogInformation("Разрешение успешно создано: {PermissionId}", permission?.Id);
            return new PermissionResult
            {
                Success = true,
                Message = response.Message,
                Permission = permission
            };
        }
        catch (RpcException ex)
        {
            // The log entry keeps the raw RpcException with its status code, because the exception
            // thrown next replaces it with a client-side type.
            _logger.LogError(ex, "gRPC ошибка при создании разрешения");
            // An exception thrown from this catch block leaves the method directly. The sibling
            // catch (Exception) below does not see it, so a mapped exception is not wrapped a
            // second time.
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            // Reached for anything other than an RpcException, for example a request-building or
            // mapping error. The original exception is kept as the inner exception.
            _logger.LogError(ex, "Неожиданная ошибка при создании разрешения");
            throw new AuthClientException("Ошибка создания разрешения", ex);
        }
    }

    /// <summary>
    /// Получает разрешение по ID
    /// </summary>
    public async Task<PermissionResult> GetPermissionAsync(
        string permissionId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение разрешения: {PermissionId}", permissionId);

            var request = new GetPermissionRequest
            {
                PermissionId = permissionId
            };

            // A read uses the local predicate, so besides Unavailable it is also retried on
            // Internal, Aborted, DeadlineExceeded and ResourceExhausted.
            var response = await Helpers.RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.GetPermissionAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // As in create, a negative reply becomes a failure result with only the server
            // message.
            if (!response.Success)
            {
                _logger.LogWarning("Получение разрешения не удалось: {Message}", response.Message);
                return new PermissionResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // When the reply reports success but has no permission, the caller gets Success true
            // with a null Permission.
            var permission = response.Permission != null 
                ? _mapper.Map<PermissionInfo>(response.Permission)
                : null;

            return new PermissionResult
            {
                Success = true,
                Message = response.Message,
                Permission = permission
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении разрешения");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении разрешения");
            throw new AuthClientException("Ошибка получения разрешения", ex);
        }
    }

    /// <summary>
    /// Обновляет информацию о разрешении
    /// </summary>
    public async Task<PermissionResult> UpdatePermissionAsync(
        string permissionId,
        string name,
        string description,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Обновление разрешения: {PermissionId}", permissionId);

            // Description is coalesced to empty for the protobuf field. An empty string is what
            // reaches the server when the caller passes null.
            var request = new UpdatePermissionRequest
            {
                PermissionId = permissionId,
                Name = name,
                Description = description ?? string.Empty
            };

            // Update uses the broader local retry rule, so the same request may reach the server
            // more than once when an attempt fails with Internal or DeadlineExceeded.
            var response = await Helpers.RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.UpdatePermissionAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Обновление разрешения не удалось: {Message}", response.Message);
                return new PermissionResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // The permission in the result is whatever the server returned after the update,
            // mapped through AutoMapper.
            var permission = response.Permission != null 
                ? _mapper.Map<PermissionInfo>(response.Permission)
                : null;

            _logger.LogInformation("Разрешение успешно обновлено: {PermissionId}", permissionId);
            return new PermissionResult
            {
                Success = true,
                Message = response.Message,
                Permission = permission
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при обновлении разрешения");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при обновлении разрешения");
            throw new AuthClientException("Ошибка обновления разрешения", ex);
        }
    }

    /// <summary>
    /// Удаляет разрешение
    /// </summary>
    public async Task<OperationResult> DeletePermissionAsync(
        string permissionId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Удаление разрешения: {PermissionId}", permissionId);

            // Only the id is sent. The reply carries no permission data, so the result is an
            // OperationResult.
            var request = new DeletePermissionRequest
            {
                PermissionId = permissionId
            };

            // Delete shares the non-idempotent predicate with create, so it is retried on fewer
            // status codes than the reads and updates.
            var response = await Helpers.RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.DeletePermissionAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Both branches only choose the log level. The server's Success and Message are
            // returned unchanged either way.
            if (!response.Success)
            {
                _logger.LogWarning("Удаление разрешения не удалось: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Разрешение успешно удалено: {PermissionId}", permissionId);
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
    /// Список разрешений
    /// </summary>
    public async Task<PermissionsListResult> ListPermissionsAsync(
        int page = 1,
        int pageSize = 50,
        string? serviceId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение списка разрешений: page={Page}, pageSize={PageSize}, serviceId={ServiceId}", 
                page, pageSize, serviceId);

            // Page and pageSize are sent as given, without range checks. A null serviceId becomes
            // an empty string, because protobuf string fields cannot hold null.
            var request = new ListPermissionsRequest
            {
                Page = page,
                PageSize = pageSize,
                ServiceId = serviceId ?? string.Empty
            };

            // Listing retries under the local rule used for reads.
            var response = await Helpers.RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.ListPermissionsAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // The reply's Success flag is not consulted here. Every returned proto permission is
            // mapped, and an empty list yields an empty result.
            var permissions = response.Permissions.Select(p => _mapper.Map<PermissionInfo>(p)).ToList();

            _logger.LogInformation("Получено {Count} разрешений из {TotalCount}", permissions.Count, response.TotalCount);
            // Success and Message are fixed values, not taken from the reply. Page and PageSize
            // echo the arguments, while TotalCount comes from the server. For example, page 2 with
            // pageSize 50 and a TotalCount of 120 describes items 51–100.
            return new PermissionsListResult
            {
                Success = true,
                Message = "Permissions retrieved successfully",
                Permissions = permissions,
                TotalCount = response.TotalCount,
                Page = page,
                PageSize = pageSize
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении списка разрешений");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении списка разрешений");
            throw new AuthClientException("Ошибка получения списка разрешений", ex);
        }
    }

    /// <summary>
    /// Назначает разрешение роли
    /// </summary>
    public async Task<OperationResult> AssignPermissionToRoleAsync(
        string roleId,
        string permissionId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Назначение разрешения {PermissionId} роли {RoleId}", permissionId, roleId);

            // The role and the permission are identified only by their ids. Whether both exist is
            // decided by the server and reported in the reply or as a status code.
            var request = new AssignPermissionToRoleRequest
            {
                RoleId = roleId,
                PermissionId = permissionId
            };

            // Assigning uses the local retry rule, so a failed attempt with a retryable status
            // sends the same assignment again.
            var response = await Helpers.RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.AssignPermissionToRoleAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // As with delete, the outcome is only logged here and then passed through in the
            // returned OperationResult.
            if (!response.Success)
            {
                _logger.LogWarning("Назначение разрешения роли не удалось: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Разрешение успешно назначено роли");
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при назначении разрешения роли");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при назначении разрешения роли");
            throw new AuthClientException("Ошибка назначения разрешения роли", ex);
        }
    }

    /// <summary>
    /// Удаляет разрешение у роли
    /// </summary>
    public async Task<OperationResult> RemovePermissionFromRoleAsync(
        string roleId,
        string permissionId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Удаление разрешения {PermissionId} у роли {RoleId}", permissionId, roleId);

            // Uses the same id pair as assignment, but asks the server to unlink the permission
            // from the role.
            var request = new RemovePermissionFromRoleRequest
            {
                RoleId = roleId,
                PermissionId = permissionId
            };

            // Removal is retried under the local rule, like assignment.
            var response = await Helpers.RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.RemovePermissionFromRoleAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Удаление разрешения у роли не удалось: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Разрешение успешно удалено у роли");
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при удалении разрешения у роли");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при удалении разрешения у роли");
            throw new AuthClientException("Ошибка удаления разрешения у роли", ex);
        }
    }

    /// <summary>
    /// Возвращает разрешения роли
    /// </summary>
    public async Task<PermissionsListResult> GetRolePermissionsAsync(
        string roleId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение разрешений роли: {RoleId}", roleId);

            // Only the role id is sent. The reply holds the full list for the role, with no paging
            // parameters.
            var request = new GetRolePermissionsRequest
            {
                RoleId = roleId
            };

            // Fetching a role's permissions retries under the local rule used for reads.
            var response = await Helpers.RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.GetRolePermissionsAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Unlike ListPermissionsAsync, this method checks the reply's Success flag and returns
            // an empty failure result without a list.
            if (!response.Success)
            {
                _logger.LogWarning("Получение разрешений роли не удалось: {Message}", response.Message);
                return new PermissionsListResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // Each proto permission is mapped one by one. A role with no permissions gives an
            // empty list with Success true.
            var permissions = response.Permissions.Select(p => _mapper.Map<PermissionInfo>(p)).ToList();

            _logger.LogInformation("Получено {Count} разрешений для роли {RoleId}", permissions.Count, roleId);
            // TotalCount is the number of mapped items, for example 7 when the server returned 7
            // permissions. Page and PageSize stay at their defaults because no paging is involved.
            return new PermissionsListResult
            {
                Success = true,
                Message = response.Message,
                Permissions = permissions,
                TotalCount = permissions.Count
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении разрешений роли");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении разрешений роли");
            throw new AuthClientException("Ошибка получения разрешений роли", ex);
        }
    }

    /// <summary>
    /// Проверяет, нужно ли повторять попытку для ошибки gRPC
    /// </summary>
    private bool ShouldRetryGrpcError(Exception exception)
    {
        // Only exceptions with these RpcException status codes are retried. A status such as
        // NotFound, InvalidArgument or PermissionDenied fails on the first attempt. Any exception
        // that is not an RpcException is left to RetryHelper.IsTransientError.
        return exception switch
        {
            RpcException rpcEx => rpcEx.StatusCode switch
            {
                StatusCode.Unavailable => true,
                StatusCode.DeadlineExceeded => true,
                StatusCode.Aborted => true,
                StatusCode.Internal => true,
                StatusCode.ResourceExhausted => true,
                _ => false
            },
            _ => RetryHelper.IsTransientError(exception)
        };
    }

    /// <summary>
    /// Преобразует ошибку сервера аутентификации в ошибку клиента
    /// </summary>
    private Exception MapRpcException(RpcException ex)
    {
        // Turns each gRPC status into a client exception so that callers can catch it by type.
        // PermissionDenied becomes an authorization error and Unauthenticated an authentication
        // error. Unavailable and DeadlineExceeded become communication errors. NotFound,
        // AlreadyExists and InvalidArgument become AuthClientException, and only InvalidArgument
        // carries the server's detail text. Every other status becomes a
        // ServerCommunicationException that includes the detail and the original exception. The
        // timeout exception reports the configured OperationTimeout, not the total time spent
        // across retries.
        return ex.StatusCode switch
        {
            StatusCode.PermissionDenied => AuthorizationException.InsufficientPermissions(),
            StatusCode.NotFound => new AuthClientException("Разрешение не найдено"),
            StatusCode.AlreadyExists => new AuthClientException("Разрешение уже существует"),
            StatusCode.InvalidArgument => new AuthClientException($"Некорректные параметры: {ex.Status.Detail}"),
            StatusCode.Unavailable => ServerCommunicationException.ServerUnavailable(ex),
            StatusCode.DeadlineExceeded => ServerCommunicationException.Timeout(_options.OperationTimeout),
            StatusCode.Unauthenticated => new AuthenticationException("Требуется аутентификация"),
            _ => new ServerCommunicationException($"Ошибка сервера: {ex.Status.Detail}", ex)
        };
    }
}
