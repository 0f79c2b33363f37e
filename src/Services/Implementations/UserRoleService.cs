/*
 * Client-side wrapper that forwards user-role operations to the auth server over gRPC: assigning
 * and removing a role, listing a user's roles, and listing the users who hold a role. Each public
 * method builds a request and turns null optional ids into empty strings. It then runs the call
 * through RetryHelper, using ShouldRetryGrpcError to decide which failures are retried, and maps
 * the reply into a client result model. A reply with Success = false is logged and returned as a
 * result, not thrown. An RpcException is translated by MapRpcException, and any other exception is
 * wrapped in AuthClientException; the two users-by-role lookups share GetUsersByRoleCoreAsync.
 */
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Helpers;
using AuthClient.Models.Responses;
using AuthClient.Services.Interfaces;
using AuthClient.Validation;
using AuthServer.Contracts;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Сервис управления ролями пользователей
/// </summary>
public class UserRoleService : IUserRoleService
{
    /// <summary>
    /// The injected client, options and logger are the class's only state; they are set once in the
    /// constructor and only read afterwards, so concurrent calls share nothing mutable here.
    /// </summary>
    private readonly UserService.UserServiceClient _grpcClient;
    private readonly AuthClientOptions _options;
    private readonly ILogger<UserRoleService> _logger;

    public UserRoleService(
        UserService.UserServiceClient grpcClient,
        IOptions<AuthClientOptions> options,
        ILogger<UserRoleService> logger)
    {
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        // The null-conditional means both a null IOptions and a null Value end in the same
        // ArgumentNullException naming options.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Назначить системную роль пользователю
    /// </summary>
    /// <param name="userId">ID пользователя</param>
    /// <param name="systemRoleId">ID системной роли</param>
    /// <param name="serviceId">ID сервиса (scope роли)</param>
    /// <param name="organizationId">ID организации</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Результат операции</returns>
    public async Task<OperationResult> AssignRoleToUserAsync(string userId, string systemRoleId, string serviceId, string? organizationId = null, CancellationToken cancellationToken = default)
    {
        // Everything below, including building the request, sits inside the try, so a failure at
        // any step reaches one of the two catch clauses.
        try
        {
            _logger.LogInformation("Назначение системной роли {SystemRoleId} пользователю {UserId} в сервисе {ServiceId}",
                systemRoleId, userId, serviceId);

            // Generated protobuf string setters reject null, so a null userId, systemRoleId or
            // serviceId fails here with ArgumentNullException. The general catch then wraps it in
            // AuthClientException before any network call; OrganizationId avoids this by
            // coalescing to an empty string.
            var request = new AssignRoleRequest
            {
                UserId = userId,
                RoleId = systemRoleId,
                ServiceId = serviceId,
                OrganizationId = organizationId ?? string.Empty
            };

            // The lambda reads DateTime.UtcNow on every attempt, so each retry gets a fresh full
            // OperationTimeout instead of sharing one budget. For example, with a 10-second
            // timeout and three attempts, the call can run past 30 seconds plus any delay between
            // attempts.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.AssignRoleToUserAsync(request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // A refusal from the server is only logged as a warning; the caller learns of it
            // solely through the returned Success flag.
            if (!response.Success)
            {
                _logger.LogWarning("Назначение роли пользователю не удалось: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Роль успешно назначена пользователю");
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при назначении роли пользователю");
            // The RpcException is logged before mapping because several mapped exceptions, such as
            // the NotFound or PermissionDenied ones, are built without it as an inner exception.
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при назначении роли пользователю");
            // The exception thrown from the RpcException catch above is not caught again here,
            // because sibling catch clauses of one try never handle each other's throws.
            throw new AuthClientException("Ошибка назначения роли пользователю", ex);
        }
    }

    /// <summary>
    /// Удалить системную роль у пользователя
    /// </summary>
    /// <param name="userId">ID пользователя</param>
    /// <param name="systemRoleId">ID системной роли</param>
    /// <param name="serviceId">ID сервиса (scope роли)</param>
    /// <param name="organizationId">ID организации</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Результат операции</returns>
    public async Task<OperationResult> RemoveRoleFromUserAsync(string userId, string systemRoleId, string serviceId, string? organizationId = null, CancellationToken cancellationToken = default)
    {
        // Mirrors AssignRoleToUserAsync step for step, only with RemoveRoleRequest and the remove
        // RPC; the same null, deadline, retry and error rules apply.
        try
        {
            _logger.LogInformation("Удаление системной роли {SystemRoleId} у пользователя {UserId} в сервисе {ServiceId}",
                systemRoleId, userId, serviceId);

            var request = new RemoveRoleRequest
            {
                UserId = userId,
                RoleId = systemRoleId,
                ServiceId = serviceId,
                OrganizationId = organizationId ?? string.Empty
            };

            // Same retry shape as assignment: a per-attempt deadline, the Retry options and the
            // shared ShouldRetryGrpcError predicate.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.RemoveRoleFromUserAsync(request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Удаление роли у пользователя не удалось: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Роль успешно удалена у пользователя");
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при удалении роли у пользователя");
            // MapRpcException produces the same fixed messages for every operation, so the
            // NotFound and AlreadyExists texts are identical to those for assignment.
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при удалении роли у пользователя");
            throw new AuthClientException("Ошибка удаления роли у пользователя", ex);
        }
    }

    /// <summary>
    /// Получить роли пользователя
    /// </summary>
    /// <param name="userId">ID пользователя</param>
    /// <param name="serviceId">ID сервиса (необязательно)</param>
    /// <param name="organizationId">ID организации (необязательно)</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Результат операции с ролями пользователя</returns>
    public async Task<UserRolesResult> GetUserRolesAsync(string userId, string? serviceId = null, string? organizationId = null, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение ролей пользователя {UserId}, serviceId={ServiceId}, organizationId={OrganizationId}",
                userId, serviceId, organizationId);

            // Both filters are optional; a missing serviceId or organizationId is sent as an empty
            // string.
            var request = new GetUserRolesRequest
            {
                UserId = userId,
                ServiceId = serviceId ?? string.Empty,
                OrganizationId = organizationId ?? string.Empty
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetUserRolesAsync(request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Получение ролей пользователя не удалось: {Message}", response.Message);

                // On refusal Roles is left unset, so callers should read Roles only when Success
                // is true.
                return new UserRolesResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // Маппинг ExtendedRoleDto к RoleInfo
            var roles = response.Roles.Select(r => new Models.Role.RoleInfo
            {
                Id = r.Id,
                Name = r.Name,
                Description = r.Description,
                ServiceId = r.ServiceId,
                IsSystem = false, // ExtendedRoleDto не содержит IsSystem напрямую
                IsActive = true, // Предполагаем активность, так как роль назначена
                CreateDate = DateTime.UtcNow // ExtendedRoleDto не содержит CreateDate
            }).ToList();

            // Count is taken from the mapped list, which has exactly one entry per role in the
            // reply.
            _logger.LogInformation("Получено {Count} ролей для пользователя {UserId}", roles.Count, userId);

            return new UserRolesResult
            {
                Success = true,
                Message = response.Message,
                Roles = roles
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении ролей пользователя");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении ролей пользователя");
            throw new AuthClientException("Ошибка получения ролей пользователя", ex);
        }
    }

    /// <summary>
    /// Получить пользователей с определенной ролью
    /// </summary>
    /// <param name="systemRoleId">ID системной роли</param>
    /// <param name="page">Номер страницы</param>
    /// <param name="pageSize">Размер страницы</param>
    /// <param name="organizationId">ID организации для фильтрации (необязательно)</param>
    /// <param name="includeInactive">Включить неактивных пользователей</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Результат операции со списком пользователей</returns>
    public async Task<UserListResult> GetUsersByRoleAsync(string systemRoleId, int page = 1, int pageSize = 50, string? organizationId = null, bool includeInactive = false, CancellationToken cancellationToken = default)
    {
        // This method has no try of its own; logging and building the request happen outside it,
        // and only the shared core call is wrapped.
        _logger.LogInformation("Получение пользователей с ролью {SystemRoleId}, organizationId={OrganizationId}, page={Page}, pageSize={PageSize}",
            systemRoleId, organizationId, page, pageSize);

        // page and pageSize are passed through unchecked, with defaults of 1 and 50; zero or
        // negative values go to the server as they are.
        var request = new GetUsersByRoleRequest
        {
            RoleId = systemRoleId,
            OrganizationId = organizationId ?? string.Empty,
            IncludeInactive = includeInactive,
            Page = page,
            PageSize = pageSize
        };

        // ServiceId is never assigned here, so it keeps the proto3 default of an empty string,
        // which is what distinguishes this lookup from GetUsersByServiceRoleAsync.
        return await GetUsersByRoleCoreAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Получить пользователей с определенной ролью в сервисе
    /// </summary>
    /// <param name="systemRoleId">ID системной роли</param>
    /// <param name="serviceId">ID сервиса</param>
    /// <param name="page">Номер страницы</param>
    /// <param name="pageSize">Размер страницы</param>
    /// <param name="organizationId">ID организации для фильтрации (необязательно)</param>
    /// <param name="includeInactive">Включить неактивных пользователей</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Результат операции со списком пользователей</returns>
    public async Task<UserListResult> GetUsersByServiceRoleAsync(string systemRoleId, string serviceId, int page = 1, int pageSize = 50, string? organizationId = null, bool includeInactive = false, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Получение пользователей с ролью {SystemRoleId} в сервисе {ServiceId}, organizationId={OrganizationId}, page={Page}, pageSize={PageSize}",
            systemRoleId, serviceId, organizationId, page, pageSize);

        // Unlike organizationId, serviceId is not coalesced. A null value makes the generated
        // setter throw ArgumentNullException right here, outside any try, so it reaches the caller
        // unwrapped.
        var request = new GetUsersByRoleRequest
        {
            RoleId = systemRoleId,
            ServiceId = serviceId,
            OrganizationId = organizationId ?? string.Empty,
            IncludeInactive = includeInactive,
            Page = page,
            PageSize = pageSize
        };

        // Both lookups end in the same core method, so result mapping and error handling stay
        // identical for them.
        return await GetUsersByRoleCoreAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends GetUsersByRole for both public lookups (an empty ServiceId means any service) and
    /// maps the reply. As elsewhere in this class, Success = false from the server is returned as
    /// a result, not thrown.
    /// </summary>
    private async Task<UserListResult> GetUsersByRoleCoreAsync(GetUsersByRoleRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // The request object is built once and reused on every retry attempt; only the
            // deadline is recomputed.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetUsersByRoleAsync(request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Получение пользователей с ролью не удалось: {Message}", response.Message);

                // The failure result still echoes Page and PageSize from the request, but Users
                // and TotalCount are left unset.
                return new UserListResult
                {
                    Success = false,
                    Message = response.Message,
                    Page = request.Page,
                    PageSize = request.PageSize
                };
            }

            // Only Id, Username, Email and IsActive are copied; every other UserInfo member keeps
            // its default.
            var users = response.Users.Select(u => new Models.Auth.UserInfo
            {
                Id = u.Id,
                Username = u.Username,
                Email = u.Email,
                IsActive = u.IsActive
            }).ToList();

            // Count is the size of the page just received, while TotalCount is whatever figure the
            // server reports.
            _logger.LogInformation("Получено {Count} пользователей с ролью {RoleId} из {TotalCount}",
                users.Count, request.RoleId, response.TotalCount);

            // Page and PageSize come from the request, not the reply, so they always equal what
            // the caller asked for.
            return new UserListResult
            {
                Success = true,
                Message = response.Message,
                Users = users,
                TotalCount = response.TotalCount,
                Page = request.Page,
                PageSize = request.PageSize
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении пользователей с ролью");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении пользователей с ролью");
            throw new AuthClientException("Ошибка получения пользователей с ролью", ex);
        }
    }

    /// <summary>
    /// RetryHelper calls this predicate to decide whether to try again. For gRPC failures only
    /// Unavailable, DeadlineExceeded, ResourceExhausted, Internal and Aborted return true; every
    /// other status, such as NotFound, PermissionDenied, InvalidArgument or Cancelled, stops at
    /// once. Exceptions of any other type are left to RetryHelper.IsTransientError.
    /// </summary>
    private bool ShouldRetryGrpcError(Exception exception)
    {
        // Проверяем gRPC ошибки
        if (exception is RpcException rpcEx)
        {
            // Because Cancelled falls to the default branch, an attempt cancelled through the
            // token is not retried by this predicate.
            switch (rpcEx.StatusCode)
            {
                case StatusCode.Unavailable:
                case StatusCode.DeadlineExceeded:
                case StatusCode.ResourceExhausted:
                case StatusCode.Internal:
                case StatusCode.Aborted:
                    return true;
                default:
                    return false;
            }
        }

        // Используем общую логику для других типов исключений
        return RetryHelper.IsTransientError(exception);
    }

    /// <summary>
    /// Маппинг gRPC ошибок
    /// </summary>
    private Exception MapRpcException(RpcException ex)
    {
        // Translates a status code into a client exception type. Only Unavailable and the default
        // branch pass the RpcException on as an inner exception.
        switch (ex.StatusCode)
        {
            case StatusCode.PermissionDenied:
                return AuthorizationException.InsufficientPermissions();

            case StatusCode.NotFound:
                return new AuthClientException("Пользователь или роль не найдены");

            case StatusCode.AlreadyExists:
                return new AuthClientException("Роль уже назначена пользователю");

            case StatusCode.InvalidArgument:
                // The server's status detail is put into the message so the caller can see which
                // parameter was rejected.
                return new AuthClientException($"Некорректные параметры: {ex.Status.Detail}");

            case StatusCode.Unavailable:
                return ServerCommunicationException.ServerUnavailable(ex);

            case StatusCode.DeadlineExceeded:
                // The timeout exception reports the configured per-attempt OperationTimeout, not
                // the total time spent across retries.
                return ServerCommunicationException.Timeout(_options.OperationTimeout);

            case StatusCode.Unauthenticated:
                return new AuthenticationException("Требуется аутентификация");

            // Every status without its own case lands here with the server's detail text,
            // including Cancelled, ResourceExhausted, Internal and Aborted.
            default:
                return new ServerCommunicationException($"Ошибка сервера: {ex.Status.Detail}", ex);
        }
    }
}
