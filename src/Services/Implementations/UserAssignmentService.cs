/*
 * Gives callers a typed client for user assignments in the organization model: create, update,
 * archive, deactivate, list per user or per organization, and set the primary one. Every public
 * method follows the same path. It logs, builds a protobuf request with nulls turned into empty
 * strings and optional dates into Unix seconds, and runs the gRPC call through RetryHelper with a
 * per-attempt deadline from OperationTimeout. It then turns the reply into a result object,
 * mapping assignments with AutoMapper. A reply with Success false comes back as a failed result,
 * not an exception. An RpcException is converted by MapRpcException, and any other exception is
 * wrapped in AuthClientException. The four injected dependencies are set once in the constructor
 * and only read afterwards, so the methods need no call order.
 */
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Helpers;
using AuthClient.Models.Organization;
using AuthClient.Models.Responses;
using AuthClient.Services.Interfaces;
using AuthServer.Contracts;
using AutoMapper;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using UserAssignmentType = AuthClient.Models.Organization.UserAssignmentType;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Сервис назначений пользователей (многомерная организационная модель) на основе gRPC
/// </summary>
public class UserAssignmentService : IUserAssignmentService
{
    /// <summary>
    /// Generated gRPC stub for the organization service; every remote call in this class goes
    /// through it.
    /// </summary>
    private readonly AuthServer.Contracts.OrganizationService.OrganizationServiceClient _grpcClient;
    /// <summary>
    /// Holds the unwrapped options; OperationTimeout and Retry are read again on every call, so
    /// each request sees the values stored here.
    /// </summary>
    private readonly AuthClientOptions _options;
    private readonly ILogger<UserAssignmentService> _logger;
    private readonly IMapper _mapper;
    public UserAssignmentService(
        AuthServer.Contracts.OrganizationService.OrganizationServiceClient grpcClient,
        IOptions<AuthClientOptions> options,
        ILogger<UserAssignmentService> logger,
        IMapper mapper)
    {
        // Each dependency is checked once here, so the methods below can use the fields without
        // null checks.
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        // The null-conditional catches both a null IOptions and an IOptions whose Value is null,
        // and throws the same exception for either.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    /// <summary>
    /// Создать назначение пользователя на организационную позицию
    /// </summary>
    /// <param name="userId">ID пользователя</param>
    /// <param name="organizationId">ID организации</param>
    /// <param name="roleId">ID роли</param>
    /// <param name="positionTitle">Название позиции</param>
    /// <param name="departmentId">ID подразделения (опционально)</param>
    /// <param name="serviceId">ID сервиса (опционально)</param>
    /// <param name="assignmentType">Тип назначения</param>
    /// <param name="isPrimary">Основное ли назначение</param>
    /// <param name="startDate">Дата начала действия</param>
    /// <param name="endDate">Дата окончания действия</param>
    /// <param name="notes">Примечания</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Результат создания назначения</returns>
    public async Task<UserAssignmentResult> CreateUserAssignmentAsync(
        string userId,
        string organizationId,
        string roleId,
        string positionTitle,
        string? departmentId = null,
        string? serviceId = null,
        UserAssignmentType assignmentType = UserAssignmentType.OrganizationPosition,
        bool isPrimary = false,
        DateTime? startDate = null,
        DateTime? endDate = null,
        string? notes = null,
        CancellationToken cancellationToken = default)
    {
        // The RpcException catch must stay ahead of the general one; otherwise gRPC failures would
        // be wrapped generically instead of mapped by status code.
        try
        {
            _logger.LogInformation(
                "Создание назначения для пользователя {UserId} в организации {OrganizationId}",
                userId,
                organizationId);

            // Nulls become empty strings and missing dates become 0, since protobuf scalar fields
            // cannot hold null. new DateTimeOffset(DateTime) uses offset zero for a Utc value and
            // the local offset for Local or Unspecified values. For example, a Utc value 90
            // seconds past the Unix epoch is sent as 90. The enum goes over the wire as its
            // integer, so the client enum's numbers must match the server's.
            var request = new CreateUserAssignmentRequest
            {
                UserId = userId,
                OrganizationId = organizationId,
                DepartmentId = departmentId ?? string.Empty,
                RoleId = roleId,
                ServiceId = serviceId ?? string.Empty,
                AssignmentType = (int)assignmentType,
                PositionTitle = positionTitle,
                IsPrimary = isPrimary,
                StartDate = startDate.HasValue ? new DateTimeOffset(startDate.Value).ToUnixTimeSeconds() : 0,
                EndDate = endDate.HasValue ? new DateTimeOffset(endDate.Value).ToUnixTimeSeconds() : 0,
                Notes = notes ?? string.Empty,
                AccessRights = string.Empty,
                AdditionalData = string.Empty
            };

            // The deadline is computed inside the lambda, so each retry attempt gets a fresh
            // OperationTimeout window instead of sharing one that has already partly run out. Only
            // Unavailable is retried, as the create may already have reached the server, and the
            // same token stops both the waits between attempts and the call itself.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.CreateUserAssignmentAsync(
                    request,
                    cancellationToken: cancellationToken,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout)),
                _options.Retry,
                RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken).ConfigureAwait(false);

            // A server-side refusal is returned as data with no Assignment, so callers must check
            // Success rather than rely on an exception.
            if (!response.Success)
            {
                _logger.LogWarning("Создание назначения не удалось: {Message}", response.Message);
                return new UserAssignmentResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // Success does not guarantee an assignment in the reply. In that case the result's
            // Assignment is null and the log below writes an empty id.
            var assignment = response.Assignment != null ? _mapper.Map<UserAssignment>(response.Assignment) : null;

            _logger.LogInformation(
                "Назначение успешно создано: {AssignmentId}",
                assignment?.Id);

            return new UserAssignmentResult
            {
                Success = true,
                Message = response.Message,
                Assignment = assignment
            };
        }
        catch (RpcException ex)
        {
            // The exception thrown from this catch block is not caught by the catch below it, so
            // the mapped exception type reaches the caller unwrapped.
            _logger.LogError(ex, "gRPC ошибка при создании назначения");
            // MapRpcException returns the exception rather than throwing it, which keeps the throw
            // visible here for flow analysis.
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при создании назначения");
            // Reached for failures outside gRPC, such as a mapping error in AutoMapper, and
            // rethrown with the original as the inner exception.
            throw new AuthClientException("Ошибка создания назначения", ex);
        }
    }

    /// <summary>
    /// Обновить назначение пользователя
    /// </summary>
    /// <param name="assignmentId">ID назначения</param>
    /// <param name="departmentId">Новый ID подразделения</param>
    /// <param name="roleId">Новый ID роли</param>
    /// <param name="serviceId">Новый ID сервиса</param>
    /// <param name="positionTitle">Новое название позиции</param>
    /// <param name="isPrimary">Основное ли назначение</param>
    /// <param name="endDate">Новая дата окончания</param>
    /// <param name="notes">Новые примечания</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Результат обновления назначения</returns>
    public async Task<UserAssignmentResult> UpdateUserAssignmentAsync(
        string assignmentId,
        string? departmentId = null,
        string? roleId = null,
        string? serviceId = null,
        string? positionTitle = null,
        bool? isPrimary = null,
        DateTime? endDate = null,
        string? notes = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Обновление назначения: {AssignmentId}", assignmentId);

            // Omitted arguments are still sent: strings as empty, isPrimary as false and endDate
            // as 0. On the wire, an omitted isPrimary therefore looks the same as an explicit
            // false. The start date cannot be changed through this request.
            var request = new UpdateUserAssignmentRequest
            {
                AssignmentId = assignmentId,
                DepartmentId = departmentId ?? string.Empty,
                RoleId = roleId ?? string.Empty,
                ServiceId = serviceId ?? string.Empty,
                PositionTitle = positionTitle ?? string.Empty,
                IsPrimary = isPrimary ?? false,
                EndDate = endDate.HasValue ? new DateTimeOffset(endDate.Value).ToUnixTimeSeconds() : 0,
                Notes = notes ?? string.Empty,
                AccessRights = string.Empty,
                AdditionalData = string.Empty
            };

            // Unlike creation, this call uses the class's own predicate, so timeouts, resource
            // exhaustion, Internal and Aborted are retried as well as Unavailable.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.UpdateUserAssignmentAsync(
                    request,
                    cancellationToken: cancellationToken,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout)),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Обновление назначения не удалось: {Message}", response.Message);
                return new UserAssignmentResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // As in creation, a successful reply without an assignment yields a successful result
            // whose Assignment is null.
            var assignment = response.Assignment != null ? _mapper.Map<UserAssignment>(response.Assignment) : null;

            _logger.LogInformation("Назначение успешно обновлено: {AssignmentId}", assignmentId);

            return new UserAssignmentResult
            {
                Success = true,
                Message = response.Message,
                Assignment = assignment
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при обновлении назначения");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при обновлении назначения");
            throw new AuthClientException("Ошибка обновления назначения", ex);
        }
    }

    /// <summary>
    /// Архивировать назначение пользователя (перевести в архив)
    /// </summary>
    /// <param name="assignmentId">ID назначения</param>
    /// <param name="archiveReason">Причина архивирования</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Результат операции</returns>
    public async Task<OperationResult> ArchiveUserAssignmentAsync(
        string assignmentId,
        string archiveReason,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Архивирование назначения: {AssignmentId}", assignmentId);

            // A null reason is sent as an empty string, so the method does not fail on a missing
            // reason.
            var request = new ArchiveUserAssignmentRequest
            {
                AssignmentId = assignmentId,
                ArchiveReason = archiveReason ?? string.Empty
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.ArchiveUserAssignmentAsync(
                    request,
                    cancellationToken: cancellationToken,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout)),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Only the log level depends on the outcome; the server's Success flag and Message are
            // passed to the caller unchanged in both branches.
            if (!response.Success)
            {
                _logger.LogWarning("Архивирование назначения не удалось: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Назначение успешно архивировано: {AssignmentId}", assignmentId);
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при архивировании назначения");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при архивировании назначения");
            throw new AuthClientException("Ошибка архивирования назначения", ex);
        }
    }

    /// <summary>
    /// Деактивировать назначение пользователя
    /// </summary>
    /// <param name="assignmentId">ID назначения</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Результат операции</returns>
    public async Task<OperationResult> DeactivateUserAssignmentAsync(
        string assignmentId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Деактивация назначения: {AssignmentId}", assignmentId);

            // Only the id is sent; the server decides what deactivation changes.
            var request = new DeactivateUserAssignmentRequest
            {
                AssignmentId = assignmentId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.DeactivateUserAssignmentAsync(
                    request,
                    cancellationToken: cancellationToken,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout)),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // As with archiving, a refusal is logged as a warning and reported through the result,
            // not thrown.
            if (!response.Success)
            {
                _logger.LogWarning("Деактивация назначения не удалась: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Назначение успешно деактивировано: {AssignmentId}", assignmentId);
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при деактивации назначения");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при деактивации назначения");
            throw new AuthClientException("Ошибка деактивации назначения", ex);
        }
    }

    /// <summary>
    /// Получить назначения пользователя
    /// </summary>
    /// <param name="userId">ID пользователя</param>
    /// <param name="organizationId">ID организации (фильтр, опционально)</param>
    /// <param name="assignmentType">Тип назначения (фильтр, опционально)</param>
    /// <param name="includeInactive">Включая неактивные назначения</param>
    /// <param name="includeArchived">Включая архивированные назначения</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Список назначений пользователя</returns>
    public async Task<UserAssignmentsListResult> GetUserAssignmentsAsync(
        string userId,
        string? organizationId = null,
        UserAssignmentType? assignmentType = null,
        bool includeInactive = false,
        bool includeArchived = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение назначений пользователя: {UserId}", userId);

            // FilterByAssignmentType is what tells the server to filter. The 0 written when no
            // type is given is only a placeholder, so a filter on a type whose number is 0 is
            // still told apart from no filter.
            var request = new GetUserAssignmentsRequest
            {
                UserId = userId,
                OrganizationId = organizationId ?? string.Empty,
                AssignmentType = assignmentType.HasValue ? (int)assignmentType.Value : 0,
                FilterByAssignmentType = assignmentType.HasValue,
                IncludeInactive = includeInactive,
                IncludeArchived = includeArchived
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetUserAssignmentsAsync(
                    request,
                    cancellationToken: cancellationToken,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout)),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Получение назначений пользователя не удалось: {Message}", response.Message);
                return new UserAssignmentsListResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // Each protobuf item in the repeated field is mapped one by one; an empty reply yields
            // an empty list, not null.
            var assignments = response.Assignments.Select(a => _mapper.Map<UserAssignment>(a)).ToList();

            _logger.LogInformation(
                "Получено {Count} назначений для пользователя {UserId}",
                assignments.Count,
                userId);

            // TotalCount here is the number of items returned, because this request has no paging;
            // compare the organization query, which uses the server's total.
            return new UserAssignmentsListResult
            {
                Success = true,
                Message = response.Message,
                Assignments = assignments,
                TotalCount = assignments.Count
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении назначений пользователя");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении назначений пользователя");
            throw new AuthClientException("Ошибка получения назначений пользователя", ex);
        }
    }

    /// <summary>
    /// Получить назначения в организации
    /// </summary>
    /// <param name="organizationId">ID организации</param>
    /// <param name="departmentId">ID подразделения (фильтр)</param>
    /// <param name="assignmentType">Тип назначения (фильтр)</param>
    /// <param name="page">Номер страницы</param>
    /// <param name="pageSize">Размер страницы</param>
    /// <param name="includeInactive">Включая неактивные назначения</param>
    /// <param name="includeArchived">Включая архивированные назначения</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Список назначений организации</returns>
    public async Task<UserAssignmentsListResult> GetOrganizationAssignmentsAsync(
        string organizationId,
        string? departmentId = null,
        UserAssignmentType? assignmentType = null,
        int page = 1,
        int pageSize = 50,
        bool includeInactive = false,
        bool includeArchived = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Получение назначений в организации: {OrganizationId}, page={Page}",
                organizationId,
                page);

            // Page and pageSize are passed through unchecked, with defaults of 1 and 50; any range
            // rules are left to the server.
            var request = new GetOrganizationAssignmentsRequest
            {
                OrganizationId = organizationId,
                DepartmentId = departmentId ?? string.Empty,
                AssignmentType = assignmentType.HasValue ? (int)assignmentType.Value : 0,
                FilterByAssignmentType = assignmentType.HasValue,
                Page = page,
                PageSize = pageSize,
                IncludeInactive = includeInactive,
                IncludeArchived = includeArchived
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetOrganizationAssignmentsAsync(
                    request,
                    cancellationToken: cancellationToken,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout)),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Получение назначений организации не удалось: {Message}", response.Message);
                return new UserAssignmentsListResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // Maps only the current page, so assignments.Count can be smaller than
            // response.TotalCount.
            var assignments = response.Assignments.Select(a => _mapper.Map<UserAssignment>(a)).ToList();

            _logger.LogInformation(
                "Получено {Count} назначений из {TotalCount}",
                assignments.Count,
                response.TotalCount);

            // TotalCount is the server's count across all pages. For example, with 120 matches and
            // pageSize 50, page 3 returns 20 items while TotalCount stays 120.
            return new UserAssignmentsListResult
            {
                Success = true,
                Message = response.Message,
                Assignments = assignments,
                TotalCount = response.TotalCount
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении назначений организации");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении назначений организации");
            throw new AuthClientException("Ошибка получения назначений организации", ex);
        }
    }

    /// <summary>
    /// Установить основное назначение для пользователя
    /// </summary>
    /// <param name="userId">ID пользователя</param>
    /// <param name="assignmentId">ID назначения</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Результат операции</returns>
    public async Task<OperationResult> SetPrimaryAssignmentAsync(
        string userId,
        string assignmentId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Установка основного назначения {AssignmentId} для пользователя {UserId}",
                assignmentId,
                userId);

            // Both ids are sent so the server can tie the assignment to the user when marking it
            // primary.
            var request = new SetPrimaryAssignmentRequest
            {
                UserId = userId,
                AssignmentId = assignmentId
            };

            // Uses the broad retry predicate, so a call whose reply was lost after a timeout can
            // be sent again.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.SetPrimaryAssignmentAsync(
                    request,
                    cancellationToken: cancellationToken,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout)),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Both outcomes return the server's flag and message; only the log message differs.
            if (!response.Success)
            {
                _logger.LogWarning("Установка основного назначения не удалась: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Основное назначение успешно установлено");
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при установке основного назначения");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при установке основного назначения");
            throw new AuthClientException("Ошибка установки основного назначения", ex);
        }
    }

    /// <summary>
    /// Retry predicate for the calls other than creation. It returns true for five RpcException
    /// status codes; codes such as NotFound, InvalidArgument or PermissionDenied return false and
    /// fail at once. Any exception that is not an RpcException is judged by
    /// RetryHelper.IsTransientError.
    /// </summary>
    private bool ShouldRetryGrpcError(Exception exception)
    {
        if (exception is RpcException rpcEx)
        {
            // The pattern combinator matches exactly these five codes; adding a code here makes
            // every method except creation retry it.
            return rpcEx.StatusCode is
                StatusCode.Unavailable or
                StatusCode.DeadlineExceeded or
                StatusCode.ResourceExhausted or
                StatusCode.Internal or
                StatusCode.Aborted;
        }

        return RetryHelper.IsTransientError(exception);
    }

    /// <summary>
    /// Converts a gRPC status into the client's exception types and returns it for the caller to
    /// throw. NotFound and AlreadyExists get fixed messages and drop the server detail.
    /// InvalidArgument and the fallback arm include Status.Detail. DeadlineExceeded reports the
    /// configured OperationTimeout rather than the time actually spent. Any unlisted code, such as
    /// Cancelled or Internal, falls to the last arm as a ServerCommunicationException that is given
    /// the RpcException.
    /// </summary>
    private Exception MapRpcException(RpcException ex)
    {
        // The arms only build exceptions and have no side effects, so their order matters only for
        // readability; each status code matches at most one arm.
        return ex.StatusCode switch
        {
            StatusCode.PermissionDenied => AuthorizationException.InsufficientPermissions(),
            StatusCode.NotFound => new AuthClientException("Назначение не найдено"),
            StatusCode.AlreadyExists => new AuthClientException("Назначение уже существует"),
            StatusCode.InvalidArgument => new AuthClientException($"Некорректные параметры: {ex.Status.Detail}"),
            StatusCode.Unauthenticated => new AuthenticationException("Требуется аутентификация"),
            StatusCode.Unavailable => ServerCommunicationException.ServerUnavailable(ex),
            StatusCode.DeadlineExceeded => ServerCommunicationException.Timeout(_options.OperationTimeout),
            _ => new ServerCommunicationException($"Ошибка сервера: {ex.Status.Detail}", ex)
        };
    }
}
