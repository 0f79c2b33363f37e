/*
 * Client-side service for positions: it turns each method's arguments into a gRPC request message,
 * sends it through the generated PositionServiceClient and turns the reply into a result object
 * for the caller. Every call goes through RetryHelper.ExecuteWithRetryAsync with the Retry
 * settings from AuthClientOptions, and each attempt gets its own deadline of now plus
 * OperationTimeout. Create and Delete retry only as RetryHelper.ShouldRetryNonIdempotentGrpcError
 * allows, while the other calls use the broader local ShouldRetryGrpcError. Replies carrying a
 * position are mapped to PositionInfo with AutoMapper. An RpcException is logged and turned into a
 * client exception by MapRpcException, and any other exception is wrapped in AuthClientException.
 */
using AutoMapper;
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Helpers;
using AuthClient.Models.Position;
using AuthClient.Models.Responses;
using AuthClient.Services.Interfaces;
using AuthServer.Contracts;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PositionServiceClient = AuthServer.Contracts.PositionService.PositionServiceClient;

namespace AuthClient.Services.Implementations
{
    /// <summary>
    /// Сервис для работы с должностями.
    /// Реализует бизнес-логику работы с должностями сотрудников сервиса аутентификации и управления доступом.
    /// </summary>
    public class PositionService : IPositionService
    {
        /// <summary>
        /// Generated gRPC stub that every public method calls, always through RetryHelper.
        /// </summary>
        private readonly PositionServiceClient _grpcClient;
        /// <summary>
        /// Supplies OperationTimeout, used for each attempt's deadline and for the timeout
        /// exception, and Retry, which every method hands to RetryHelper.
        /// </summary>
        private readonly AuthClientOptions _options;
        private readonly ILogger<PositionService> _logger;
        /// <summary>
        /// Maps protobuf position messages to PositionInfo in every method that returns positions.
        /// </summary>
        private readonly IMapper _mapper;

        /// <summary>
        /// Инициализирует новый экземпляр сервиса должностей.
        /// </summary>
        public PositionService(
            PositionServiceClient grpcClient,
            IOptions<AuthClientOptions> options,
            ILogger<PositionService> logger,
            IMapper mapper)
        {
            // Each dependency is checked here, so a missing registration fails at construction
            // rather than on the first call.
            _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
            // Both a null options wrapper and a null Value throw the same ArgumentNullException
            // naming options.
            _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        }

        /// <inheritdoc />
        public async Task<PositionResult> CreatePositionAsync(
            string name,
            string title,
            string code,
            string? description = null,
            string? externalCode = null,
            string? category = null,
            int level = 1,
            decimal? minSalary = null,
            decimal? maxSalary = null,
            string? requirements = null,
            string? responsibilities = null,
            string? additionalInfo = null,
            string? departmentId = null,
            CancellationToken cancellationToken = default)
        {
            // A server-side refusal (Success false) comes back as a result, not an exception; only
            // transport errors and unexpected exceptions are thrown.
            try
            {
                _logger.LogInformation("Создание должности: {Name} ({Code})", name, code);

                // Nulls become empty strings because generated protobuf string properties do not
                // take null; name, title and code get no fallback and must be non-null. A missing
                // salary becomes 0, so "not given" and an explicit 0 build the same request.
                // Decimals become double, e.g. 1500.50m is sent as 1500.5.
                var request = new CreatePositionRequest
                {
                    Name = name,
                    Title = title,
                    Code = code,
                    Description = description ?? string.Empty,
                    ExternalCode = externalCode ?? string.Empty,
                    Category = category ?? string.Empty,
                    Level = level,
                    MinSalary = (double)(minSalary ?? 0),
                    MaxSalary = (double)(maxSalary ?? 0),
                    Requirements = requirements ?? string.Empty,
                    Responsibilities = responsibilities ?? string.Empty,
                    AdditionalInfo = additionalInfo ?? string.Empty,
                    DepartmentId = departmentId ?? string.Empty
                };

                // Create is not idempotent, so the non-idempotent predicate decides whether a
                // failed attempt may be repeated; a retry after the server already acted could
                // otherwise create a duplicate.
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () =>
                    {
                        // The deadline is computed inside the lambda, so every attempt gets a
                        // fresh window: with OperationTimeout of 10 s, a retry at second 12 gets a
                        // deadline at second 22, not the first attempt's second 10.
                        return await _grpcClient.CreatePositionAsync(
                            request,
                            deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                            cancellationToken: cancellationToken);
                    },
                    _options.Retry,
                    RetryHelper.ShouldRetryNonIdempotentGrpcError,
                    cancellationToken)
                    .ConfigureAwait(false);

                // A reply with Success false carries only the server message; Position is left
                // null in the result.
                if (!response.Success)
                {
                    _logger.LogWarning("Создание должности не удалось: {Message}", response.Message);
                    return new PositionResult
                    {
                        Success = false,
                        Message = response.Message
                    };
                }

                // A successful reply may still lack a position; the result is then Success true
                // with a null Position.
                var position = response.Position != null
                    ? _mapper.Map<PositionInfo>(response.Position)
                    : null;

                // Logs a null id when the reply had no position.
                _logger.LogInformation("Должность успешно создана: {PositionId}", position?.Id);

                return new PositionResult
                {
                    Success = true,
                    Message = response.Message,
                    Position = position
                };
            }
            catch (RpcException ex)
            {
                // Exceptions thrown from this catch block are not caught by the Exception handler
                // below, so the mapped exception reaches the caller unchanged.
                _logger.LogError(ex, "gRPC ошибка при создании должности");
                // Only the Unavailable arm and the default arm of MapRpcException keep ex as the
                // inner exception; the other arms build a new exception without it.
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                // Catches everything that is not an RpcException, including AutoMapper failures
                // and whatever RetryHelper throws on cancellation, and wraps it.
                _logger.LogError(ex, "Неожиданная ошибка при создании должности");
                throw new AuthClientException("Ошибка создания должности", ex);
            }
        }

        /// <inheritdoc />
        public async Task<PositionResult> GetPositionAsync(
            string positionId,
            CancellationToken cancellationToken = default)
        {
            // Same flow as create, but reads are retried with ShouldRetryGrpcError, which also
            // repeats Internal and DeadlineExceeded failures.
            try
            {
                _logger.LogInformation("Получение должности: {PositionId}", positionId);

                // positionId is assigned without a fallback, so it must be non-null.
                var request = new GetPositionRequest
                {
                    PositionId = positionId
                };

                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () =>
                    {
                        return await _grpcClient.GetPositionAsync(
                            request,
                            deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                            cancellationToken: cancellationToken);
                    },
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken)
                    .ConfigureAwait(false);

                // A not-found answer given as Success false returns a result; a NotFound status
                // instead becomes the "position not found" exception.
                if (!response.Success)
                {
                    _logger.LogWarning("Получение должности не удалось: {Message}", response.Message);
                    return new PositionResult
                    {
                        Success = false,
                        Message = response.Message
                    };
                }

                // The position is mapped only when present, as in create.
                var position = response.Position != null
                    ? _mapper.Map<PositionInfo>(response.Position)
                    : null;

                return new PositionResult
                {
                    Success = true,
                    Message = response.Message,
                    Position = position
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при получении должности");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при получении должности");
                throw new AuthClientException("Ошибка получения должности", ex);
            }
        }

        /// <inheritdoc />
        public async Task<PositionResult> GetPositionByCodeAsync(
            string code,
            CancellationToken cancellationToken = default)
        {
            // Looks up by code with the same retry, mapping and error handling as the lookup by
            // id.
            try
            {
                _logger.LogInformation("Получение должности по коду: {Code}", code);

                // code is assigned without a fallback, so a null code fails inside the try and
                // comes out as AuthClientException.
                var request = new GetPositionByCodeRequest
                {
                    Code = code
                };

                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () =>
                    {
                        return await _grpcClient.GetPositionByCodeAsync(
                            request,
                            deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                            cancellationToken: cancellationToken);
                    },
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken)
                    .ConfigureAwait(false);

                // Server-reported failure is returned with its message and no position.
                if (!response.Success)
                {
                    _logger.LogWarning("Получение должности по коду не удалось: {Message}", response.Message);
                    return new PositionResult
                    {
                        Success = false,
                        Message = response.Message
                    };
                }

                var position = response.Position != null
                    ? _mapper.Map<PositionInfo>(response.Position)
                    : null;

                return new PositionResult
                {
                    Success = true,
                    Message = response.Message,
                    Position = position
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при получении должности по коду");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при получении должности по коду");
                throw new AuthClientException("Ошибка получения должности по коду", ex);
            }
        }

        /// <inheritdoc />
        public async Task<PositionResult> UpdatePositionAsync(
            string positionId,
            string? name = null,
            string? title = null,
            string? code = null,
            string? description = null,
            string? externalCode = null,
            string? category = null,
            int? level = null,
            decimal? minSalary = null,
            decimal? maxSalary = null,
            string? requirements = null,
            string? responsibilities = null,
            string? additionalInfo = null,
            string? departmentId = null,
            CancellationToken cancellationToken = default)
        {
            // Update fills every unset field with a placeholder value and sends the full request.
            try
            {
                _logger.LogInformation("Обновление должности: {PositionId}", positionId);

                // Placeholders: null strings become empty, a null level becomes 0, and null
                // salaries become -1. So null and "" give the same request, as do null and 0 for
                // level, but salaries stay distinct: null gives -1 while 0m gives 0. A salary of
                // -1m would match the null placeholder.
                var request = new UpdatePositionRequest
                {
                    PositionId = positionId,
                    Name = name ?? string.Empty,
                    Title = title ?? string.Empty,
                    Code = code ?? string.Empty,
                    Description = description ?? string.Empty,
                    ExternalCode = externalCode ?? string.Empty,
                    Category = category ?? string.Empty,
                    Level = level ?? 0,
                    MinSalary = minSalary.HasValue ? (double)minSalary.Value : -1,
                    MaxSalary = maxSalary.HasValue ? (double)maxSalary.Value : -1,
                    Requirements = requirements ?? string.Empty,
                    Responsibilities = responsibilities ?? string.Empty,
                    AdditionalInfo = additionalInfo ?? string.Empty,
                    DepartmentId = departmentId ?? string.Empty
                };

                // Unlike create and delete, update uses the broader ShouldRetryGrpcError, so
                // Internal and DeadlineExceeded failures lead to another attempt.
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () =>
                    {
                        return await _grpcClient.UpdatePositionAsync(
                            request,
                            deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                            cancellationToken: cancellationToken);
                    },
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken)
                    .ConfigureAwait(false);

                // Failure leaves Position unset, as in the other single-position calls.
                if (!response.Success)
                {
                    _logger.LogWarning("Обновление должности не удалось: {Message}", response.Message);
                    return new PositionResult
                    {
                        Success = false,
                        Message = response.Message
                    };
                }

                var position = response.Position != null
                    ? _mapper.Map<PositionInfo>(response.Position)
                    : null;

                // Logs the requested id, not the id from the reply.
                _logger.LogInformation("Должность успешно обновлена: {PositionId}", positionId);

                return new PositionResult
                {
                    Success = true,
                    Message = response.Message,
                    Position = position
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при обновлении должности");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при обновлении должности");
                throw new AuthClientException("Ошибка обновления должности", ex);
            }
        }

        /// <inheritdoc />
        public async Task<OperationResult> DeletePositionAsync(
            string positionId,
            CancellationToken cancellationToken = default)
        {
            // Delete returns only success and message; a server refusal is logged as a warning but
            // not thrown.
            try
            {
                _logger.LogInformation("Удаление должности: {PositionId}", positionId);

                var request = new DeletePositionRequest
                {
                    PositionId = positionId
                };

                // Deletion also uses the non-idempotent predicate, like creation.
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () =>
                    {
                        return await _grpcClient.DeletePositionAsync(
                            request,
                            deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                            cancellationToken: cancellationToken);
                    },
                    _options.Retry,
                    RetryHelper.ShouldRetryNonIdempotentGrpcError,
                    cancellationToken)
                    .ConfigureAwait(false);

                // Both branches only log; the result below copies Success and Message in either
                // case.
                if (!response.Success)
                {
                    _logger.LogWarning("Удаление должности не удалось: {Message}", response.Message);
                }
                else
                {
                    _logger.LogInformation("Должность успешно удалена: {PositionId}", positionId);
                }

                return new OperationResult
                {
                    Success = response.Success,
                    Message = response.Message
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при удалении должности");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при удалении должности");
                throw new AuthClientException("Ошибка удаления должности", ex);
            }
        }

        /// <inheritdoc />
        public async Task<PositionsListResult> ListPositionsAsync(
            int page = 1,
            int pageSize = 50,
            string? organizationId = null,
            string? category = null,
            int? level = null,
            CancellationToken cancellationToken = default)
        {
            // Returns one page of positions filtered by the optional organization, category and
            // level.
            try
            {
                _logger.LogInformation(
                    "Получение списка должностей: page={Page}, pageSize={PageSize}",
                    page, pageSize);

                // page and pageSize go to the server as given, with no checks here. Null filters
                // become "" and 0, so a level filter of 0 cannot be told apart from no level
                // filter.
                var request = new ListPositionsRequest
                {
                    Page = page,
                    PageSize = pageSize,
                    OrganizationId = organizationId ?? string.Empty,
                    Category = category ?? string.Empty,
                    Level = level ?? 0
                };

                // Listing is a read, so it uses the broader retry predicate.
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () =>
                    {
                        return await _grpcClient.ListPositionsAsync(
                            request,
                            deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                            cancellationToken: cancellationToken);
                    },
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken)
                    .ConfigureAwait(false);

                // The reply has no Success flag to check; each element of the repeated Positions
                // field is mapped, and an empty reply gives an empty list.
                var positions = response.Positions.Select(p => _mapper.Map<PositionInfo>(p))
                    .ToList();

                _logger.LogInformation(
                    "Получено {Count} должностей из {TotalCount}",
                    positions.Count, response.TotalCount);

                // Success is always true on this path and Message is a fixed English text. Page
                // and PageSize come from the reply, so they show what the server applied rather
                // than what was requested.
                return new PositionsListResult
                {
                    Success = true,
                    Message = "Positions retrieved successfully",
                    Positions = positions,
                    TotalCount = response.TotalCount,
                    Page = response.Page,
                    PageSize = response.PageSize
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при получении списка должностей");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при получении списка должностей");
                throw new AuthClientException("Ошибка получения списка должностей", ex);
            }
        }

        /// <inheritdoc />
        public async Task<PositionsListResult> GetPositionsByCategoryAsync(
            string category,
            CancellationToken cancellationToken = default)
        {
            // Fetches every position in one category; apart from the request, it works like the
            // paged list.
            try
            {
                _logger.LogInformation("Получение должностей по категории: {Category}", category);

                // category has no null fallback here, unlike the optional category filter of
                // ListPositionsAsync.
                var request = new GetPositionsByCategoryRequest
                {
                    Category = category
                };

                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () =>
                    {
                        return await _grpcClient.GetPositionsByCategoryAsync(
                            request,
                            deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                            cancellationToken: cancellationToken);
                    },
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken)
                    .ConfigureAwait(false);

                // Every returned message is mapped; there is no Success check, as with the paged
                // list.
                var positions = response.Positions.Select(p => _mapper.Map<PositionInfo>(p))
                    .ToList();

                _logger.LogInformation("Получено {Count} должностей по категории", positions.Count);

                // TotalCount, Page and PageSize are copied from the reply even though the request
                // carries no paging values.
                return new PositionsListResult
                {
                    Success = true,
                    Message = "Positions retrieved successfully",
                    Positions = positions,
                    TotalCount = response.TotalCount,
                    Page = response.Page,
                    PageSize = response.PageSize
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при получении должностей по категории");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при получении должностей по категории");
                throw new AuthClientException("Ошибка получения должностей по категории", ex);
            }
        }

        /// <inheritdoc />
        public async Task<PositionsListResult> GetPositionsByLevelAsync(
            int level,
            CancellationToken cancellationToken = default)
        {
            // Fetches positions of one level, with the same flow as the category query.
            try
            {
                _logger.LogInformation("Получение должностей по уровню: {Level}", level);

                // level is sent as given; no placeholder applies, unlike the level filter of the
                // paged list, where null becomes 0.
                var request = new GetPositionsByLevelRequest
                {
                    Level = level
                };

                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () =>
                    {
                        return await _grpcClient.GetPositionsByLevelAsync(
                            request,
                            deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                            cancellationToken: cancellationToken);
                    },
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken)
                    .ConfigureAwait(false);

                // Each position in the reply is mapped, and an empty reply yields an empty list.
                var positions = response.Positions.Select(p => _mapper.Map<PositionInfo>(p))
                    .ToList();

                _logger.LogInformation("Получено {Count} должностей по уровню", positions.Count);

                return new PositionsListResult
                {
                    Success = true,
                    Message = "Positions retrieved successfully",
                    Positions = positions,
                    TotalCount = response.TotalCount,
                    Page = response.Page,
                    PageSize = response.PageSize
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при получении должностей по уровню");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при получении должностей по уровню");
                throw new AuthClientException("Ошибка получения должностей по уровню", ex);
            }
        }

        /// <inheritdoc />
        public async Task<EmployeeCountResult> GetEmployeeCountAsync(
            string positionId,
            CancellationToken cancellationToken = default)
        {
            // Asks the server how many employees hold the given position.
            try
            {
                _logger.LogInformation("Получение количества сотрудников для должности: {PositionId}", positionId);

                var request = new GetEmployeeCountRequest
                {
                    PositionId = positionId
                };

                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () =>
                    {
                        return await _grpcClient.GetEmployeeCountAsync(
                            request,
                            deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                            cancellationToken: cancellationToken);
                    },
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken)
                    .ConfigureAwait(false);

                // On failure EmployeeCount is set to 0, so callers must check Success to tell "no
                // employees" from "count unavailable".
                if (!response.Success)
                {
                    _logger.LogWarning("Получение количества сотрудников не удалось: {Message}", response.Message);
                    return new EmployeeCountResult
                    {
                        Success = false,
                        Message = response.Message,
                        EmployeeCount = 0
                    };
                }

                _logger.LogInformation("Количество сотрудников: {Count}", response.EmployeeCount);

                // The count is passed through from the reply unchanged.
                return new EmployeeCountResult
                {
                    Success = true,
                    Message = response.Message,
                    EmployeeCount = response.EmployeeCount
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при получении количества сотрудников");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при получении количества сотрудников");
                throw new AuthClientException("Ошибка получения количества сотрудников", ex);
            }
        }

        /// <summary>
        /// Проверяет, нужно ли повторить попытку для указанной gRPC ошибки.
        /// </summary>
        private bool ShouldRetryGrpcError(Exception exception)
        {
            // Retries only on the statuses listed below; for example, NotFound, InvalidArgument
            // and PermissionDenied give false, so those fail on the first attempt. The method uses
            // no instance state.
            if (exception is RpcException rpcEx)
            {
                return rpcEx.StatusCode switch
                {
                    StatusCode.Unavailable => true,
                    StatusCode.ResourceExhausted => true,
                    StatusCode.Aborted => true,
                    StatusCode.DeadlineExceeded => true,
                    StatusCode.Internal => true,
                    _ => false
                };
            }

            // Exceptions that are not gRPC errors are classified by RetryHelper.IsTransientError.
            return RetryHelper.IsTransientError(exception);
        }

        /// <summary>
        /// Преобразует gRPC исключение в исключение клиента.
        /// </summary>
        private Exception MapRpcException(RpcException ex)
        {
            // Messages are fixed per status whatever the call, so a NotFound from
            // GetEmployeeCountAsync also reads "position not found". Only InvalidArgument and the
            // default arm include the server detail: detail "code empty" gives "Некорректные
            // параметры: code empty". DeadlineExceeded reports the configured OperationTimeout,
            // not the time actually spent. Any other status, Internal included, becomes
            // ServerCommunicationException with ex as its inner exception.
            return ex.StatusCode switch
            {
                StatusCode.PermissionDenied => AuthorizationException.InsufficientPermissions(),
                StatusCode.NotFound => new AuthClientException("Должность не найдена"),
                StatusCode.AlreadyExists => new AuthClientException("Должность уже существует"),
                StatusCode.InvalidArgument => new AuthClientException($"Некорректные параметры: {ex.Status.Detail}"),
                StatusCode.Unauthenticated => new AuthenticationException("Требуется аутентификация"),
                StatusCode.Unavailable => ServerCommunicationException.ServerUnavailable(ex),
                StatusCode.DeadlineExceeded => ServerCommunicationException.Timeout(_options.OperationTimeout),
                _ => new ServerCommunicationException($"Ошибка сервера: {ex.Status.Detail}", ex)
            };
        }
    }
}
