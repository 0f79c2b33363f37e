/*
 * Sends work-team requests over gRPC and turns the replies into client result objects. Each method
 * builds a request message from its arguments and sends it through
 * RetryHelper.ExecuteWithRetryAsync, using the configured retry options and a deadline for each
 * attempt. Single-item operations check the server's Success flag and return a failed result
 * carrying the server message instead of throwing; the list operations report success whenever a
 * reply arrives. Server models become WorkTeamInfo through AutoMapper. Read-style calls and Update
 * retry under ShouldRetryGrpcError, while Create and Delete use
 * RetryHelper.ShouldRetryNonIdempotentGrpcError. Every method turns an RpcException into a client
 * exception with MapRpcException and wraps any other failure in AuthClientException.
 */
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Helpers;
using AuthClient.Models.Responses;
using AuthClient.Services.Interfaces;
using AuthServer.Contracts;
using AutoMapper;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Реализация сервиса для работы с рабочими командами (WorkTeam).
/// </summary>
public class WorkTeamService : IWorkTeamService
{
    /// <summary>
    /// The type name is fully qualified because this class is itself named WorkTeamService, so the
    /// short name would resolve to this class rather than to the contract service that owns the
    /// nested client type.
    /// </summary>
    private readonly AuthServer.Contracts.WorkTeamService.WorkTeamServiceClient _grpcClient;
    /// <summary>
    /// Holds the options object read once in the constructor. OperationTimeout sets each attempt's
    /// deadline and is quoted in timeout errors, and Retry is passed to every retry call.
    /// </summary>
    private readonly AuthClientOptions _options;
    private readonly ILogger<WorkTeamService> _logger;
    private readonly IMapper _mapper;

    /// <summary>
    /// Инициализирует новый экземпляр <see cref="WorkTeamService"/>.
    /// </summary>
    /// <param name="grpcClient">gRPC клиент для WorkTeamService.</param>
    /// <param name="options">Конфигурация AuthClient.</param>
    /// <param name="logger">Логгер.</param>
    /// <param name="mapper">AutoMapper для преобразования моделей.</param>
    public WorkTeamService(
        AuthServer.Contracts.WorkTeamService.WorkTeamServiceClient grpcClient,
        IOptions<AuthClientOptions> options,
        ILogger<WorkTeamService> logger,
        IMapper mapper)
    {
        // Each dependency is checked here, so a missing registration fails when the service is
        // built rather than on its first call.
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        // A null options wrapper and a null Value both throw with the name options. Value is read
        // only here, and the same object is kept for the lifetime of this instance.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    /// <inheritdoc />
    public async Task<WorkTeamResult> CreateWorkTeamAsync(
        string name,
        string code,
        string organizationId,
        string? description = null,
        string? externalCode = null,
        string? parentWorkTeamId = null,
        int displayOrder = 0,
        DateTime? startDate = null,
        DateTime? endDate = null,
        CancellationToken cancellationToken = default)
    {
        // Request building and mapping sit inside the try along with the call itself, so any
        // failure leaves the method as either a mapped gRPC exception or an AuthClientException.
        try
        {
            _logger.LogInformation("Создание рабочей команды: {Name} ({Code})", name, code);

            // Optional strings are sent as empty strings and missing dates as 0. A date goes
            // through DateTimeOffset, which treats a Local or Unspecified DateTime as local time
            // and a Utc one as offset zero. It is then cut down to whole Unix seconds, so a Utc
            // value 90.5 seconds after the Unix epoch is sent as 90.
            var request = new CreateWorkTeamRequest
            {
                Name = name,
                Code = code,
                OrganizationId = organizationId,
                Description = description ?? string.Empty,
                ExternalCode = externalCode ?? string.Empty,
                ParentWorkTeamId = parentWorkTeamId ?? string.Empty,
                DisplayOrder = displayOrder,
                StartDate = startDate.HasValue ? new DateTimeOffset(startDate.Value).ToUnixTimeSeconds() : 0,
                EndDate = endDate.HasValue ? new DateTimeOffset(endDate.Value).ToUnixTimeSeconds() : 0
            };

            // The lambda starts a new call on every attempt, so DateTime.UtcNow is read again and
            // each retry gets a full OperationTimeout window rather than sharing one deadline. The
            // same request object is resent on every attempt.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.CreateWorkTeamAsync(
                    request,
                    cancellationToken: cancellationToken,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout)),
                _options.Retry,
                RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken).ConfigureAwait(false);

            // A refusal from the server is returned as a normal result rather than an exception:
            // the caller gets Success false, the server message and no WorkTeam.
            if (!response.Success)
            {
                _logger.LogWarning("Создание рабочей команды не удалось: {Message}", response.Message);
                return new WorkTeamResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // Success does not guarantee that the reply holds a team. When it is absent, WorkTeam
            // stays null and the success log below records a null id through workTeam?.Id without
            // throwing.
            var workTeam = response.WorkTeam != null ? _mapper.Map<Models.WorkTeam.WorkTeamInfo>(response.WorkTeam) : null;

            _logger.LogInformation("Рабочая команда успешно создана: {WorkTeamId}", workTeam?.Id);

            return new WorkTeamResult
            {
                Success = true,
                Message = response.Message,
                WorkTeam = workTeam
            };
        }
        catch (RpcException ex)
        {
            // This is logged before mapping so that the original status and detail are kept, even
            // where the mapped exception carries only a fixed message.
            _logger.LogError(ex, "gRPC ошибка при создании рабочей команды");
            // The mapped exception is thrown from inside this catch clause, so the catch
            // (Exception) clause below does not catch and rewrap it.
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            // This handles everything else, such as an AutoMapper failure or a non-RpcException
            // that comes out of the retry helper. The original is kept as the inner exception.
            _logger.LogError(ex, "Неожиданная ошибка при создании рабочей команды");
            throw new AuthClientException("Ошибка создания рабочей команды", ex);
        }
    }

    /// <inheritdoc />
    public async Task<WorkTeamResult> GetWorkTeamAsync(string workteamId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение рабочей команды: {WorkTeamId}", workteamId);

            var request = new GetWorkTeamRequest
            {
                WorkTeamId = workteamId
            };

            // A lookup only reads, so it is retried under ShouldRetryGrpcError, the broader rule
            // that also resends after Internal or Aborted.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetWorkTeamAsync(
                    request,
                    cancellationToken: cancellationToken,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout)),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Получение рабочей команды не удалось: {Message}", response.Message);
                return new WorkTeamResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // The rule is the same as in CreateWorkTeamAsync: a successful reply without a team
            // gives WorkTeam null, not a failure.
            var workTeam = response.WorkTeam != null ? _mapper.Map<Models.WorkTeam.WorkTeamInfo>(response.WorkTeam) : null;

            return new WorkTeamResult
            {
                Success = true,
                Message = response.Message,
                WorkTeam = workTeam
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении рабочей команды");
            // A NotFound status reaches the caller as an AuthClientException with a fixed message,
            // not as a result with Success false.
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении рабочей команды");
            // A non-gRPC failure comes out as AuthClientException with a message that names the
            // operation and the original as the inner exception.
            throw new AuthClientException("Ошибка получения рабочей команды", ex);
        }
    }

    /// <inheritdoc />
    public async Task<WorkTeamResult> GetWorkTeamByCodeAsync(string code, string organizationId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение рабочей команды по коду: {Code}", code);

            var request = new GetWorkTeamByCodeRequest
            {
                Code = code,
                OrganizationId = organizationId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetWorkTeamByCodeAsync(
                    request,
                    cancellationToken: cancellationToken,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout)),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // The failure contract matches GetWorkTeamAsync: a refusal returns Success false,
            // while status and transport errors are thrown.
            if (!response.Success)
            {
                _logger.LogWarning("Получение рабочей команды по коду не удалось: {Message}", response.Message);
                return new WorkTeamResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            var workTeam = response.WorkTeam != null ? _mapper.Map<Models.WorkTeam.WorkTeamInfo>(response.WorkTeam) : null;

            return new WorkTeamResult
            {
                Success = true,
                Message = response.Message,
                WorkTeam = workTeam
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении рабочей команды по коду");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении рабочей команды по коду");
            throw new AuthClientException("Ошибка получения рабочей команды по коду", ex);
        }
    }

    /// <inheritdoc />
    public async Task<WorkTeamResult> UpdateWorkTeamAsync(
        string workteamId,
        string? name = null,
        string? description = null,
        string? code = null,
        string? externalCode = null,
        string? parentWorkTeamId = null,
        int? displayOrder = null,
        DateTime? startDate = null,
        DateTime? endDate = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Обновление рабочей команды: {WorkTeamId}", workteamId);

            // Every field is sent even when it is unset: strings as empty, and DisplayOrder and
            // both dates as -1. Passing null and passing an empty string therefore produce the
            // same request. A supplied date is converted as in CreateWorkTeamAsync, cut down to
            // whole Unix seconds.
            var request = new UpdateWorkTeamRequest
            {
                WorkTeamId = workteamId,
                Name = name ?? string.Empty,
                Description = description ?? string.Empty,
                Code = code ?? string.Empty,
                ExternalCode = externalCode ?? string.Empty,
                ParentWorkTeamId = parentWorkTeamId ?? string.Empty,
                DisplayOrder = displayOrder ?? -1, // -1 означает "не обновлять"
                StartDate = startDate.HasValue ? new DateTimeOffset(startDate.Value).ToUnixTimeSeconds() : -1,
                EndDate = endDate.HasValue ? new DateTimeOffset(endDate.Value).ToUnixTimeSeconds() : -1
            };

            // Update goes through ShouldRetryGrpcError, not the non-idempotent rule used by Create
            // and Delete, so an Aborted or Internal status leads to the same request being sent
            // again.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.UpdateWorkTeamAsync(
                    request,
                    cancellationToken: cancellationToken,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout)),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Обновление рабочей команды не удалось: {Message}", response.Message);
                return new WorkTeamResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            var workTeam = response.WorkTeam != null ? _mapper.Map<Models.WorkTeam.WorkTeamInfo>(response.WorkTeam) : null;

            // This logs the requested id rather than the returned team's id, so the line is
            // written even when the reply carries no team.
            _logger.LogInformation("Рабочая команда успешно обновлена: {WorkTeamId}", workteamId);

            return new WorkTeamResult
            {
                Success = true,
                Message = response.Message,
                WorkTeam = workTeam
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при обновлении рабочей команды");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при обновлении рабочей команды");
            throw new AuthClientException("Ошибка обновления рабочей команды", ex);
        }
    }

    /// <inheritdoc />
    public async Task<OperationResult> DeleteWorkTeamAsync(string workteamId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Удаление рабочей команды: {WorkTeamId}", workteamId);

            var request = new DeleteWorkTeamRequest
            {
                WorkTeamId = workteamId
            };

            // Deletion shares the non-idempotent retry rule with creation, so Internal and Aborted
            // are not retried here the way ShouldRetryGrpcError would.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.DeleteWorkTeamAsync(
                    request,
                    cancellationToken: cancellationToken,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout)),
                _options.Retry,
                RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Both branches only log. The result below copies Success and Message either way, so a
            // refused delete still returns normally instead of throwing.
            if (!response.Success)
            {
                _logger.LogWarning("Удаление рабочей команды не удалось: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Рабочая команда успешно удалена: {WorkTeamId}", workteamId);
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при удалении рабочей команды");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при удалении рабочей команды");
            throw new AuthClientException("Ошибка удаления рабочей команды", ex);
        }
    }

    /// <inheritdoc />
    public async Task<WorkTeamsListResult> ListWorkTeamsAsync(
        int page = 1,
        int pageSize = 50,
        string? organizationId = null,
        string? parentWorkTeamId = null,
        bool includeInactive = false,
        bool includeCompleted = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Logs the requested paging values, but the result takes Page and PageSize from the
            // response, not from these arguments.
            _logger.LogInformation("Получение списка рабочих команд: page={Page}, pageSize={PageSize}", page, pageSize);

            // page and pageSize are passed through without checks, null filters become empty
            // strings, and both include flags are sent as given.
            var request = new ListWorkTeamsRequest
            {
                Page = page,
                PageSize = pageSize,
                OrganizationId = organizationId ?? string.Empty,
                ParentWorkTeamId = parentWorkTeamId ?? string.Empty,
                IncludeInactive = includeInactive,
                IncludeCompleted = includeCompleted
            };

            // Listing only reads, so it is retried under ShouldRetryGrpcError, and the request
            // built above is resent unchanged on each attempt.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.ListWorkTeamsAsync(
                    request,
                    cancellationToken: cancellationToken,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout)),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // No Success flag is checked here: any reply that arrives becomes a successful result.
            // Each item is mapped in order, so an empty WorkTeams collection gives an empty list.
            var workTeams = response.WorkTeams.Select(wt => _mapper.Map<Models.WorkTeam.WorkTeamInfo>(wt)).ToList();

            _logger.LogInformation("Получено {Count} рабочих команд из {TotalCount}", workTeams.Count, response.TotalCount);

            // Message is a fixed English text rather than the server's message, unlike in the
            // single-item methods.
            return new WorkTeamsListResult
            {
                Success = true,
                Message = "WorkTeams retrieved successfully",
                WorkTeams = workTeams,
                TotalCount = response.TotalCount,
                Page = response.Page,
                PageSize = response.PageSize
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении списка рабочих команд");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении списка рабочих команд");
            throw new AuthClientException("Ошибка получения списка рабочих команд", ex);
        }
    }

    /// <inheritdoc />
    public async Task<WorkTeamsListResult> GetWorkTeamsByOrganizationAsync(
        string organizationId,
        bool includeInactive = false,
        bool includeCompleted = false,
        bool onlyRootWorkTeams = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение рабочих команд по организации: {OrganizationId}", organizationId);

            // No paging arguments are sent here, yet the result still copies TotalCount, Page and
            // PageSize from the response.
            var request = new GetWorkTeamsByOrganizationRequest
            {
                OrganizationId = organizationId,
                IncludeInactive = includeInactive,
                IncludeCompleted = includeCompleted,
                OnlyRootWorkTeams = onlyRootWorkTeams
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetWorkTeamsByOrganizationAsync(
                    request,
                    cancellationToken: cancellationToken,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout)),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // As in ListWorkTeamsAsync, the reply is used without a Success check, and each item
            // is mapped in the order it arrives.
            var workTeams = response.WorkTeams.Select(wt => _mapper.Map<Models.WorkTeam.WorkTeamInfo>(wt)).ToList();

            _logger.LogInformation("Получено {Count} рабочих команд", workTeams.Count);

            return new WorkTeamsListResult
            {
                Success = true,
                Message = "WorkTeams retrieved successfully",
                WorkTeams = workTeams,
                TotalCount = response.TotalCount,
                Page = response.Page,
                PageSize = response.PageSize
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении рабочих команд по организации");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении рабочих команд по организации");
            throw new AuthClientException("Ошибка получения рабочих команд по организации", ex);
        }
    }

    /// <inheritdoc />
    public async Task<WorkTeamsListResult> GetChildWorkTeamsAsync(
        string parentWorkTeamId,
        bool includeInactive = false,
        bool recursive = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение дочерних рабочих команд: {ParentWorkTeamId}", parentWorkTeamId);

            // recursive is only passed to the server. This method makes one call whatever its
            // value and walks no tree itself.
            var request = new GetChildWorkTeamsRequest
            {
                ParentWorkTeamId = parentWorkTeamId,
                IncludeInactive = includeInactive,
                Recursive = recursive
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetChildWorkTeamsAsync(
                    request,
                    cancellationToken: cancellationToken,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout)),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            var workTeams = response.WorkTeams.Select(wt => _mapper.Map<Models.WorkTeam.WorkTeamInfo>(wt)).ToList();

            _logger.LogInformation("Получено {Count} дочерних рабочих команд", workTeams.Count);

            // TotalCount, Page and PageSize are taken from the response even though the request
            // carries no paging.
            return new WorkTeamsListResult
            {
                Success = true,
                Message = "Child workteams retrieved successfully",
                WorkTeams = workTeams,
                TotalCount = response.TotalCount,
                Page = response.Page,
                PageSize = response.PageSize
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении дочерних рабочих команд");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении дочерних рабочих команд");
            throw new AuthClientException("Ошибка получения дочерних рабочих команд", ex);
        }
    }

    /// <inheritdoc />
    public async Task<WorkTeamHierarchyResult> GetWorkTeamHierarchyAsync(
        string workteamId,
        int maxDepth = 0,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение иерархии рабочей команды: {WorkTeamId}", workteamId);

            // maxDepth is sent as given. The default 0 goes out unchanged, and this method gives
            // it no meaning of its own.
            var request = new GetWorkTeamHierarchyRequest
            {
                WorkTeamId = workteamId,
                MaxDepth = maxDepth
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetWorkTeamHierarchyAsync(
                    request,
                    cancellationToken: cancellationToken,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout)),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Unlike the list methods, the hierarchy reply is checked for Success before anything
            // is mapped.
            if (!response.Success)
            {
                _logger.LogWarning("Получение иерархии рабочей команды не удалось: {Message}", response.Message);
                return new WorkTeamHierarchyResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            var workTeam = response.WorkTeam != null ? _mapper.Map<Models.WorkTeam.WorkTeamInfo>(response.WorkTeam) : null;
            // Child teams are mapped into a flat list in response order. As in the other
            // single-item methods, WorkTeam can still be null on success.
            var childWorkTeams = response.ChildWorkTeams.Select(wt => _mapper.Map<Models.WorkTeam.WorkTeamInfo>(wt)).ToList();

            _logger.LogInformation("Получена иерархия рабочей команды с {Count} дочерними", childWorkTeams.Count);

            return new WorkTeamHierarchyResult
            {
                Success = true,
                Message = response.Message,
                WorkTeam = workTeam,
                ChildWorkTeams = childWorkTeams
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении иерархии рабочей команды");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении иерархии рабочей команды");
            throw new AuthClientException("Ошибка получения иерархии рабочей команды", ex);
        }
    }

    /// <summary>
    /// Определяет, следует ли повторить операцию при ошибке gRPC.
    /// </summary>
    private bool ShouldRetryGrpcError(Exception exception)
    {
        // Five status codes are retried: Unavailable, DeadlineExceeded, Aborted, Internal and
        // ResourceExhausted. Any other status, such as NotFound, InvalidArgument or
        // PermissionDenied, returns false and ends retrying at once.
        if (exception is RpcException rpcEx)
        {
            // Internal and Aborted are retried here; Create and Delete use
            // RetryHelper.ShouldRetryNonIdempotentGrpcError, so they do not reach the server
            // again after an attempt that was applied before the error came back.
            return rpcEx.StatusCode switch
            {
                StatusCode.Unavailable => true,
                StatusCode.DeadlineExceeded => true,
                StatusCode.Aborted => true,
                StatusCode.Internal => true,
                StatusCode.ResourceExhausted => true,
                _ => false
            };
        }

        // Exceptions that are not RpcException are judged by RetryHelper.IsTransientError instead
        // of by status code.
        return RetryHelper.IsTransientError(exception);
    }

    /// <summary>
    /// Преобразует RpcException в AuthClientException.
    /// </summary>
    private Exception MapRpcException(RpcException ex)
    {
        // Returns the exception rather than throwing it, so callers write throw
        // MapRpcException(ex). NotFound and AlreadyExists use fixed messages and drop the server
        // detail. InvalidArgument appends it, so a detail of name is empty gives Некорректные
        // параметры: name is empty. DeadlineExceeded reports the configured OperationTimeout. Any
        // other status, Internal and Cancelled included, becomes a ServerCommunicationException
        // with the detail; only that branch and Unavailable pass the original exception on.
        return ex.StatusCode switch
        {
            StatusCode.PermissionDenied => AuthorizationException.InsufficientPermissions(),
            StatusCode.NotFound => new AuthClientException("Рабочая команда не найдена"),
            StatusCode.AlreadyExists => new AuthClientException("Рабочая команда уже существует"),
            StatusCode.InvalidArgument => new AuthClientException("Некорректные параметры: " + ex.Status.Detail),
            StatusCode.Unavailable => ServerCommunicationException.ServerUnavailable(ex),
            StatusCode.DeadlineExceeded => ServerCommunicationException.Timeout(_options.OperationTimeout),
            StatusCode.Unauthenticated => new AuthenticationException("Требуется аутентификация"),
            _ => new ServerCommunicationException("Ошибка сервера: " + ex.Status.Detail, ex)
        };
    }
}
