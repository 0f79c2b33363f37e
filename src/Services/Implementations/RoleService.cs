/*
 * Exposes role management on a remote auth server as IRoleService by wrapping its gRPC client.
 * Each public method builds a contract request from its arguments and sends it through
 * RetryHelper, with a deadline taken from the options. It then turns the reply into a RoleResult,
 * OperationResult or RolesListResult, using AutoMapper to map role payloads to RoleInfo. When the
 * server answers with Success false, the method returns a failed result instead of throwing. An
 * RpcException goes through MapRpcException to become a typed client exception, and any other
 * exception is wrapped in AuthClientException. Create and Delete pass
 * RetryHelper.ShouldRetryNonIdempotentGrpcError to the retry helper, while every other method
 * passes ShouldRetryGrpcError.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AuthServer.Contracts;
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Helpers;
using AuthClient.Models.Responses;
using AuthClient.Services.Interfaces;
using AutoMapper;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using CreateRoleRequest = AuthServer.Contracts.CreateRoleRequest;
using GetRoleRequest = AuthServer.Contracts.GetRoleRequest;
using UpdateRoleRequest = AuthServer.Contracts.UpdateRoleRequest;
using DeleteRoleRequest = AuthServer.Contracts.DeleteRoleRequest;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Реализация сервиса управления ролями
/// </summary>
public class RoleService : IRoleService
{
    /// <summary>
    /// The generated gRPC client that every method calls; it is set once in the constructor and
    /// shared by all calls on this instance.
    /// </summary>
    private readonly AuthServer.Contracts.RoleService.RoleServiceClient _grpcClient;
    /// <summary>
    /// Supplies OperationTimeout, which sets each attempt's deadline and the timeout exception, and
    /// Retry, the policy handed to RetryHelper on every call.
    /// </summary>
    private readonly AuthClientOptions _options;
    private readonly ILogger<RoleService> _logger;
    private readonly IMapper _mapper;

    /// <summary>
    /// Each dependency is checked for null here, so a misconfigured container fails when the
    /// service is resolved rather than on the first role call.
    /// </summary>
    public RoleService(
        AuthServer.Contracts.RoleService.RoleServiceClient grpcClient,
        IOptions<AuthClientOptions> options,
        ILogger<RoleService> logger,
        IMapper mapper)
    {
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        // Throws for a null options wrapper and for a null Value alike. The value is read once
        // here, so this instance keeps the options it saw at construction.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    /// <summary>
    /// Creates a role in one gRPC call. A refusal from the server comes back as a RoleResult with
    /// Success false, and only transport or unexpected errors are thrown.
    /// </summary>
    public async Task<RoleResult> CreateRoleAsync(string name, string description, string serviceId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Создание роли: {Name} для сервиса {ServiceId}", name, serviceId);

            // The request is built once, outside the retry lambda, so every attempt sends the same
            // message. Description is coalesced because protobuf string fields reject null. Name
            // and serviceId are not coalesced, so a null there throws while the request is built,
            // before any network call, and reaches the caller as AuthClientException.
            var request = new CreateRoleRequest
            {
                Name = name,
                Description = description ?? string.Empty,
                ServiceId = serviceId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(async () =>
            {
                // The deadline is computed inside the lambda, so each attempt gets a fresh window.
                // With OperationTimeout of 5 s and three attempts, the whole call can run well
                // past 5 s.
                return await _grpcClient.CreateRoleAsync(request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken);
            }, _options.Retry, RetryHelper.ShouldRetryNonIdempotentGrpcError, cancellationToken).ConfigureAwait(false);

            // The server's own message is passed through unchanged, and Role stays null on this
            // path.
            if (!response.Success)
            {
                _logger.LogWarning("Создание роли не удалось: {Message}", response.Message);
                return new RoleResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // A successful reply may carry no role. Then Role is null and the log line below
            // writes an empty id.
            var role = response.Role != null ? _mapper.Map<Models.Role.RoleInfo>(response.Role) : null;


            _logger.LogInformation("Роль успешно создана: {RoleId}", role?.Id);

            return new RoleResult
            {
                Success = true,
                Message = response.Message,
                Role = role
            };
        }
        catch (RpcException ex)
        {
            // The throw inside this catch is not caught by the general catch below, so the mapped
            // exception reaches the caller as it is.
            _logger.LogError(ex, "gRPC ошибка при создании роли");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            // Covers everything that is not an RpcException, including AutoMapper failures, and
            // keeps the original as the inner exception.
            _logger.LogError(ex, "Неожиданная ошибка при создании роли");
            throw new AuthClientException("Ошибка создания роли", ex);
        }
    }

    /// <summary>
    /// Reads a single role by id. It follows the same request, retry and result steps as
    /// CreateRoleAsync but logs nothing on success.
    /// </summary>
    public async Task<RoleResult> GetRoleAsync(string roleId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение роли: {RoleId}", roleId);

            var request = new GetRoleRequest
            {
                RoleId = roleId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(async () =>
            {
                return await _grpcClient.GetRoleAsync(request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken);
            }, _options.Retry, ShouldRetryGrpcError, cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Получение роли не удалось: {Message}", response.Message);
                return new RoleResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            var role = response.Role != null ? _mapper.Map<Models.Role.RoleInfo>(response.Role) : null;


            return new RoleResult
            {
                Success = true,
                Message = response.Message,
                Role = role
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении роли");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении роли");
            throw new AuthClientException("Ошибка получения роли", ex);
        }
    }

    /// <summary>
    /// Sends the new name and description together; description null becomes an empty string for
    /// the same protobuf reason as in CreateRoleAsync.
    /// </summary>
    public async Task<RoleResult> UpdateRoleAsync(string roleId, string name, string description, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Обновление роли: {RoleId}", roleId);

            var request = new UpdateRoleRequest
            {
                RoleId = roleId,
                Name = name,
                Description = description ?? string.Empty
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(async () =>
            {
                return await _grpcClient.UpdateRoleAsync(request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken);
            }, _options.Retry, ShouldRetryGrpcError, cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Обновление роли не удалось: {Message}", response.Message);
                return new RoleResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            var role = response.Role != null ? _mapper.Map<Models.Role.RoleInfo>(response.Role) : null;


            // Logs the roleId argument, not the id of the mapped role, so this line still has an
            // id when the reply carries no role.
            _logger.LogInformation("Роль успешно обновлена: {RoleId}", roleId);

            return new RoleResult
            {
                Success = true,
                Message = response.Message,
                Role = role
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при обновлении роли");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при обновлении роли");
            throw new AuthClientException("Ошибка обновления роли", ex);
        }
    }

    /// <summary>
    /// Success and Message are copied from the reply, so a refused delete returns Success false
    /// instead of throwing. Like CreateRoleAsync, it uses the non-idempotent retry predicate.
    /// </summary>
    public async Task<OperationResult> DeleteRoleAsync(string roleId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Удаление роли: {RoleId}", roleId);

            var request = new DeleteRoleRequest
            {
                RoleId = roleId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(async () =>
            {
                return await _grpcClient.DeleteRoleAsync(request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken);
            }, _options.Retry, RetryHelper.ShouldRetryNonIdempotentGrpcError, cancellationToken).ConfigureAwait(false);

            // Both branches only log; the same result object is built after them either way.
            if (!response.Success)
            {
                _logger.LogWarning("Удаление роли не удалось: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Роль успешно удалена: {RoleId}", roleId);
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при удалении роли");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при удалении роли");
            throw new AuthClientException("Ошибка удаления роли", ex);
        }
    }

    /// <summary>
    /// Follows the same steps as DeleteRoleAsync but sends ActivateRoleRequest and retries with
    /// ShouldRetryGrpcError.
    /// </summary>
    public async Task<OperationResult> ActivateRoleAsync(string roleId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Активация роли: {RoleId}", roleId);

            var request = new ActivateRoleRequest
            {
                RoleId = roleId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(async () =>
            {
                return await _grpcClient.ActivateRoleAsync(request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken);
            }, _options.Retry, ShouldRetryGrpcError, cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Активация роли не удалась: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Роль успешно активирована: {RoleId}", roleId);
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при активации роли");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при активации роли");
            throw new AuthClientException("Ошибка активации роли", ex);
        }
    }

    /// <summary>
    /// Mirrors ActivateRoleAsync with DeactivateRoleRequest.
    /// </summary>
    public async Task<OperationResult> DeactivateRoleAsync(string roleId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Деактивация роли: {RoleId}", roleId);

            var request = new DeactivateRoleRequest
            {
                RoleId = roleId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(async () =>
            {
                return await _grpcClient.DeactivateRoleAsync(request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken);
            }, _options.Retry, ShouldRetryGrpcError, cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Деактивация роли не удалась: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Роль успешно деактивирована: {RoleId}", roleId);
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при деактивации роли");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при деактивации роли");
            throw new AuthClientException("Ошибка деактивации роли", ex);
        }
    }

    /// <summary>
    /// Unlike the other methods, it never reads a Success flag from the reply, so any reply that
    /// arrives yields Success true with a fixed English message. Page and PageSize in the result
    /// echo the arguments. With page 3, pageSize 50 and TotalCount 120, the result reports Page 3
    /// and a total of 120, while Roles holds whatever items the server sent.
    /// </summary>
    public async Task<RolesListResult> ListRolesAsync(int page = 1, int pageSize = 50, string? serviceId = null, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение списка ролей: page={Page}, pageSize={PageSize}, serviceId={ServiceId}", page, pageSize, serviceId);

            // Page and pageSize are sent unchecked, zero or negative included. A null serviceId is
            // sent as an empty string because the protobuf field cannot hold null.
            var request = new ListRolesRequest
            {
                Page = page,
                PageSize = pageSize,
                ServiceId = serviceId ?? string.Empty
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(async () =>
            {
                return await _grpcClient.ListRolesAsync(request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken);
            }, _options.Retry, ShouldRetryGrpcError, cancellationToken).ConfigureAwait(false);

            // Each item is mapped on its own, so an empty reply list gives an empty Roles list,
            // not null.
            var roles = response.Roles.Select(r => _mapper.Map<Models.Role.RoleInfo>(r)).ToList();

            _logger.LogInformation("Получено {Count} ролей из {TotalCount}", roles.Count, response.TotalCount);

            return new RolesListResult
            {
                Success = true,
                Message = "Roles retrieved successfully",
                Roles = roles,
                TotalCount = response.TotalCount,
                Page = page,
                PageSize = pageSize
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении списка ролей");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении списка ролей");
            throw new AuthClientException("Ошибка получения списка ролей", ex);
        }
    }

    /// <summary>
    /// Retry predicate handed to RetryHelper by GetRoleAsync, UpdateRoleAsync, ActivateRoleAsync,
    /// DeactivateRoleAsync and ListRolesAsync. Status codes outside the list below, such as
    /// NotFound, PermissionDenied or InvalidArgument, return false.
    /// </summary>
    private bool ShouldRetryGrpcError(Exception exception)
    {
        if (exception is RpcException rpcException)
        {
            // Update, Activate and Deactivate are retried on these codes too; Create and Delete
            // retry only on Unavailable (RetryHelper.ShouldRetryNonIdempotentGrpcError), because
            // after DeadlineExceeded the server may already have applied the change.
            return rpcException.StatusCode switch
            {
                StatusCode.Unavailable => true,
                StatusCode.DeadlineExceeded => true,
                StatusCode.Aborted => true,
                StatusCode.Internal => true,
                StatusCode.ResourceExhausted => true,
                _ => false
            };
        }

        // Exceptions other than RpcException are judged by RetryHelper.IsTransientError instead of
        // by status code.
        return RetryHelper.IsTransientError(exception);
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so each catch can write throw
    /// MapRpcException(ex) and the compiler sees the block exit. Only Unavailable and the fallback
    /// arm keep the RpcException as the inner exception. The NotFound and AlreadyExists messages
    /// mention a role whatever the request was, and InvalidArgument and the fallback append the
    /// server's Status.Detail.
    /// </summary>
    private Exception MapRpcException(RpcException ex)
    {
        // DeadlineExceeded is built from the configured per-attempt OperationTimeout. With 5 s and
        // several retried attempts, it reports 5 s even if the whole call lasted longer.
        return ex.StatusCode switch
        {
            StatusCode.PermissionDenied => AuthorizationException.InsufficientPermissions(),
            StatusCode.NotFound => new AuthClientException("Роль не найдена"),
            StatusCode.AlreadyExists => new AuthClientException("Роль уже существует"),
            StatusCode.InvalidArgument => new AuthClientException($"Некорректные параметры: {ex.Status.Detail}"),
            StatusCode.Unavailable => ServerCommunicationException.ServerUnavailable(ex),
            StatusCode.DeadlineExceeded => ServerCommunicationException.Timeout(_options.OperationTimeout),
            StatusCode.Unauthenticated => new AuthenticationException("Требуется аутентификация"),
            _ => new ServerCommunicationException($"Ошибка сервера: {ex.Status.Detail}", ex)
        };
    }
}
