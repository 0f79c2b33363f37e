using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Extensions;
using AuthClient.Models.AccessLog;
using AuthClient.Models.Responses;
using AuthClient.Services.Interfaces;
using AuthServer.Contracts;
using AutoMapper;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static AuthServer.Contracts.AccessLogService;
using AccessLogServiceClient = AuthServer.Contracts.AccessLogService.AccessLogServiceClient;

namespace AuthClient.Services.Implementations
{
    /// <summary>
    /// gRPC-based access log service implementation
    /// </summary>
    public class AccessLogService : IAccessLogService
    {
        private readonly AccessLogServiceClient _grpcClient;
        private readonly AuthClientOptions _options;
        private readonly ILogger<AccessLogService> _logger;
        private readonly IMapper _mapper;

        public AccessLogService(
            AccessLogServiceClient grpcClient,
            IOptions<AuthClientOptions> options,
            ILogger<AccessLogService> logger,
            IMapper mapper)
        {
            _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
            // Options are read once here, so later changes to OperationTimeout or Retry are not
            // seen by this instance.
            _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        }

        public async Task<AccessLogsResult> GetAccessLogsAsync(int page = 1, int pageSize = 50, DateTime? startDate = null, DateTime? endDate = null, bool? errorsOnly = null, string? serviceId = null, string? userId = null, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Получение логов доступа: page={Page}", page);

                var request = new GetAccessLogsRequest
                {
                    Page = page,
                    PageSize = pageSize,
                    StartDate = startDate.HasValue ? new DateTimeOffset(startDate.Value).ToUnixTimeSeconds() : 0,
                    EndDate = endDate.HasValue ? new DateTimeOffset(endDate.Value).ToUnixTimeSeconds() : 0,
                    SuccessfulOnly = errorsOnly.HasValue && !errorsOnly.Value,
                    ErrorsOnly = errorsOnly ?? false,
                    ServiceId = serviceId ?? string.Empty,
                    UserId = userId ?? string.Empty
                };

                // The deadline is computed inside the lambda, so each retry gets a full
                // OperationTimeout rather than sharing one deadline that earlier attempts have
                // partly used up.
                var response = await Helpers.RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.GetAccessLogsAsync(request, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken),
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken)
                    .ConfigureAwait(false);

                // Each server entry goes through the AutoMapper profile, so a missing or failing
                // map for AccessLogEntry surfaces in the general catch as an AuthClientException.
                var logs = response.Logs.Select(log => _mapper.Map<AccessLogEntry>(log)).ToList();

                _logger.LogInformation("Получено {Count} записей логов из {TotalCount}", logs.Count, response.TotalCount);

                // Page and PageSize echo the caller's values, not values from the server, so they
                // describe the request even if the server clamps them.
                return new AccessLogsResult
                {
                    Success = true,
                    Message = "Access logs retrieved successfully",
                    Logs = logs,
                    TotalCount = response.TotalCount,
                    Page = page,
                    PageSize = pageSize
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при получении логов доступа");
                // This is only reached after the retry helper has given up or judged the status
                // non-transient.
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при получении логов доступа");
                throw new AuthClientException("Ошибка получения логов доступа", ex);
            }
        }

        /// <summary>
        /// Unlike the general query, userId is passed through without a null check, and there is no
        /// error/success filter.
        /// </summary>
        public async Task<AccessLogsResult> GetAccessLogsByUserAsync(string userId, int page = 1, int pageSize = 50, DateTime? startDate = null, DateTime? endDate = null, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Получение логов по пользователю: {UserId}", userId);

                var request = new GetAccessLogsByUserRequest
                {
                    UserId = userId,
                    Page = page,
                    PageSize = pageSize,
                    StartDate = startDate.HasValue ? new DateTimeOffset(startDate.Value).ToUnixTimeSeconds() : 0,
                    EndDate = endDate.HasValue ? new DateTimeOffset(endDate.Value).ToUnixTimeSeconds() : 0
                };

                var response = await Helpers.RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.GetAccessLogsByUserAsync(request, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken),
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken)
                    .ConfigureAwait(false);

                var logs = response.Logs.Select(log => _mapper.Map<AccessLogEntry>(log)).ToList();

                return new AccessLogsResult
                {
                    Success = true,
                    Message = "User access logs retrieved successfully",
                    Logs = logs,
                    TotalCount = response.TotalCount,
                    Page = page,
                    PageSize = pageSize
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при получении логов пользователя");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при получении логов пользователя");
                throw new AuthClientException("Ошибка получения логов пользователя", ex);
            }
        }

        /// <summary>
        /// Same shape as the per-user query, keyed on serviceId, which is also passed through
        /// without a null check.
        /// </summary>
        public async Task<AccessLogsResult> GetAccessLogsByServiceAsync(string serviceId, int page = 1, int pageSize = 50, DateTime? startDate = null, DateTime? endDate = null, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Получение логов по сервису: {ServiceId}", serviceId);

                var request = new GetAccessLogsByServiceRequest
                {
                    ServiceId = serviceId,
                    Page = page,
                    PageSize = pageSize,
                    StartDate = startDate.HasValue ? new DateTimeOffset(startDate.Value).ToUnixTimeSeconds() : 0,
                    EndDate = endDate.HasValue ? new DateTimeOffset(endDate.Value).ToUnixTimeSeconds() : 0
                };

                var response = await Helpers.RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.GetAccessLogsByServiceAsync(request, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken),
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken)
                    .ConfigureAwait(false);

                var logs = response.Logs.Select(log => _mapper.Map<AccessLogEntry>(log)).ToList();

                return new AccessLogsResult
                {
                    Success = true,
                    Message = "Service access logs retrieved successfully",
                    Logs = logs,
                    TotalCount = response.TotalCount,
                    Page = page,
                    PageSize = pageSize
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при получении логов сервиса");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при получении логов сервиса");
                throw new AuthClientException("Ошибка получения логов сервиса", ex);
            }
        }

        public async Task<AccessStatisticsResult> GetAccessStatisticsAsync(
            DateTime? startDate = null,
            DateTime? endDate = null,
            string? serviceId = null,
            string? userId = null,
            bool includeHourly = false,
            bool includeDaily = false,
            CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Получение статистики доступа");

                var request = new GetAccessStatisticsRequest
                {
                    StartDate = startDate.HasValue ? new DateTimeOffset(startDate.Value).ToUnixTimeSeconds() : 0,
                    EndDate = endDate.HasValue ? new DateTimeOffset(endDate.Value).ToUnixTimeSeconds() : 0,
                    ServiceId = serviceId ?? string.Empty,
                    UserId = userId ?? string.Empty,
                    IncludeHourly = includeHourly,
                    IncludeDaily = includeDaily
                };

                var response = await Helpers.RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.GetAccessStatisticsAsync(request, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken),
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken)
                    .ConfigureAwait(false);

                // An unset message field in a protobuf response reads as null. A server-reported
                // failure becomes a non-throwing result with Success false, not an exception.
                if (!response.Success || response.Statistics == null)
                {
                    _logger.LogWarning("Получение статистики не удалось: {Message}", response.Message);
                    return new AccessStatisticsResult
                    {
                        Success = false,
                        Message = response.Message
                    };
                }

                // The hourly and daily lists are always copied. They come back empty when the
                // matching include flag was not set or the server sent none.
                var statistics = new AccessStatistics
                {
                    TotalRequests = response.Statistics.TotalRequests,
                    SuccessfulRequests = response.Statistics.SuccessfulRequests,
                    FailedRequests = response.Statistics.FailedRequests,
                    UniqueUsers = response.Statistics.UniqueUsers,
                    UniqueServices = response.Statistics.UniqueServices,
                    SuccessRate = response.Statistics.SuccessRate,
                    HourlyStats = response.Statistics.HourlyStats.Select(h => new HourlyStats
                    {
                        Hour = h.Hour,
                        RequestCount = h.RequestCount,
                        ErrorCount = h.ErrorCount
                    }).ToList(),
                    DailyStats = response.Statistics.DailyStats.Select(d => new DailyStats
                    {
                        Date = d.Date,
                        RequestCount = d.RequestCount,
                        ErrorCount = d.ErrorCount,
                        UniqueUsers = d.UniqueUsers
                    }).ToList()
                };

                return new AccessStatisticsResult
                {
                    Success = true,
                    Message = response.Message,
                    Statistics = statistics
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при получении статистики");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при получении статистики");
                throw new AuthClientException("Ошибка получения статистики", ex);
            }
        }

        /// <summary>
        /// Limit goes to the server unchanged; this method does not check for zero or negative
        /// values.
        /// </summary>
        public async Task<TopUsersActivityResult> GetTopUsersByActivityAsync(
            DateTime? startDate = null,
            DateTime? endDate = null,
            int limit = 10,
            CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Получение топ пользователей по активности");

                var request = new GetTopUsersByActivityRequest
                {
                    StartDate = startDate.HasValue ? new DateTimeOffset(startDate.Value).ToUnixTimeSeconds() : 0,
                    EndDate = endDate.HasValue ? new DateTimeOffset(endDate.Value).ToUnixTimeSeconds() : 0,
                    Limit = limit
                };

                var response = await Helpers.RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.GetTopUsersByActivityAsync(request, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken),
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken)
                    .ConfigureAwait(false);

                var users = response.Users.Select(u => new TopUserActivity
                {
                    UserId = u.UserId,
                    Username = u.Username,
                    RequestCount = u.RequestCount,
                    ErrorCount = u.ErrorCount,
                    LastActivity = u.LastActivity.ToDateTime(),
                    SuccessRate = u.SuccessRate
                }).ToList();

                return new TopUsersActivityResult
                {
                    Success = true,
                    Message = "Top users retrieved successfully",
                    Users = users
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при получении топ пользователей");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при получении топ пользователей");
                throw new AuthClientException("Ошибка получения топ пользователей", ex);
            }
        }

        public async Task<TopServicesUsageResult> GetTopServicesByUsageAsync(
            DateTime? startDate = null,
            DateTime? endDate = null,
            int limit = 10,
            CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Получение топ сервисов по использованию");

                var request = new GetTopServicesByUsageRequest
                {
                    StartDate = startDate.HasValue ? new DateTimeOffset(startDate.Value).ToUnixTimeSeconds() : 0,
                    EndDate = endDate.HasValue ? new DateTimeOffset(endDate.Value).ToUnixTimeSeconds() : 0,
                    Limit = limit
                };

                var response = await Helpers.RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.GetTopServicesByUsageAsync(request, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken),
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken)
                    .ConfigureAwait(false);

                var services = response.Services.Select(s => new TopServiceUsage
                {
                    ServiceId = s.ServiceId,
                    ServiceName = s.ServiceName,
                    RequestCount = s.RequestCount,
                    ErrorCount = s.ErrorCount,
                    UniqueUsers = s.UniqueUsers,
                    SuccessRate = s.SuccessRate
                }).ToList();

                return new TopServicesUsageResult
                {
                    Success = true,
                    Message = "Top services retrieved successfully",
                    Services = services
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при получении топ сервисов");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при получении топ сервисов");
                throw new AuthClientException("Ошибка получения топ сервисов", ex);
            }
        }

        public async Task<ErrorStatisticsResult> GetErrorStatisticsAsync(
            DateTime? startDate = null,
            DateTime? endDate = null,
            string? serviceId = null,
            int topLimit = 10,
            CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Получение статистики ошибок");

                var request = new GetErrorStatisticsRequest
                {
                    StartDate = startDate.HasValue ? new DateTimeOffset(startDate.Value).ToUnixTimeSeconds() : 0,
                    EndDate = endDate.HasValue ? new DateTimeOffset(endDate.Value).ToUnixTimeSeconds() : 0,
                    ServiceId = serviceId ?? string.Empty,
                    TopLimit = topLimit
                };

                var response = await Helpers.RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.GetErrorStatisticsAsync(request, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken),
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken)
                    .ConfigureAwait(false);

                // As with access statistics, a server-side failure or missing payload returns
                // Success false instead of throwing.
                if (!response.Success || response.Statistics == null)
                {
                    _logger.LogWarning("Получение статистики ошибок не удалось: {Message}", response.Message);
                    return new ErrorStatisticsResult
                    {
                        Success = false,
                        Message = response.Message
                    };
                }

                // Percentage and ErrorRate are copied as sent; no totals are recomputed on the
                // client.
                var statistics = new ErrorStatistics
                {
                    TotalErrors = response.Statistics.TotalErrors,
                    ErrorTypes = response.Statistics.ErrorTypes.Select(e => new ErrorTypeStats
                    {
                        ErrorMessage = e.ErrorMessage,
                        Count = e.Count,
                        Percentage = e.Percentage
                    }).ToList(),
                    ServiceErrors = response.Statistics.ServiceErrors.Select(s => new ServiceErrorStats
                    {
                        ServiceId = s.ServiceId,
                        ServiceName = s.ServiceName,
                        ErrorCount = s.ErrorCount,
                        ErrorRate = s.ErrorRate
                    }).ToList(),
                    UserErrors = response.Statistics.UserErrors.Select(u => new UserErrorStats
                    {
                        UserId = u.UserId,
                        Username = u.Username,
                        ErrorCount = u.ErrorCount,
                        ErrorRate = u.ErrorRate
                    }).ToList()
                };

                return new ErrorStatisticsResult
                {
                    Success = true,
                    Message = response.Message,
                    Statistics = statistics
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при получении статистики ошибок");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при получении статистики ошибок");
                throw new AuthClientException("Ошибка получения статистики ошибок", ex);
            }
        }

        /// <summary>
        /// With dryRun set, the server is asked only to count what it would delete. DeletedCount
        /// then holds that count and nothing is removed.
        /// </summary>
        public async Task<CleanupResult> CleanupOldLogsAsync(int daysToKeep = 90, bool dryRun = false, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Очистка старых логов: daysToKeep={Days}, dryRun={DryRun}", daysToKeep, dryRun);

                var request = new CleanupOldLogsRequest
                {
                    DaysToKeep = daysToKeep,
                    DryRun = dryRun
                };

                var response = await Helpers.RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.CleanupOldLogsAsync(request, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken),
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken)
                    .ConfigureAwait(false);

                // The log wording follows dryRun, so a dry run reports a prospective count rather
                // than a deletion.
                _logger.LogInformation(dryRun ? "Будет удалено записей: {Count}" : "Удалено записей: {Count}", response.DeletedCount);

                return new CleanupResult
                {
                    Success = response.Success,
                    Message = response.Message,
                    DeletedCount = response.DeletedCount,
                    DryRun = dryRun
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при очистке логов");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при очистке логов");
                throw new AuthClientException("Ошибка очистки логов", ex);
            }
        }

        /// <summary>
        /// Проверить, нужно ли повторять запрос при ошибке gRPC
        /// </summary>
        private bool ShouldRetryGrpcError(Exception exception)
        {
            // Only gRPC status codes decide retries for RpcException. Any other exception type is
            // left to the helper's own transient check.
            if (exception is RpcException rpcEx)
            {
                // Повторяем для transient ошибок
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

            return Helpers.RetryHelper.IsTransientError(exception);
        }

        /// <summary>
        /// Маппинг gRPC исключений в наши исключения
        /// </summary>
        private Exception MapRpcException(RpcException ex)
        {
            // Statuses not listed, including Internal, Aborted and ResourceExhausted after retries
            // run out, become a generic ServerCommunicationException carrying the server detail.
            return ex.StatusCode switch
            {
                StatusCode.PermissionDenied => AuthorizationException.InsufficientPermissions(),
                StatusCode.NotFound => new AuthClientException("Логи не найдены"),
                StatusCode.InvalidArgument => new AuthClientException($"Некорректные параметры: {ex.Status.Detail}"),
                StatusCode.Unavailable => ServerCommunicationException.ServerUnavailable(ex),
                StatusCode.DeadlineExceeded => ServerCommunicationException.Timeout(_options.OperationTimeout),
                StatusCode.Unauthenticated => new AuthenticationException("Требуется аутентификация"),
                _ => new ServerCommunicationException($"Ошибка сервера: {ex.Status.Detail}", ex)
            };
        }
    }
}
