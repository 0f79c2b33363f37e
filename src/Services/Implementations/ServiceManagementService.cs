/*
 * Wraps the gRPC service-management client in an async API for registering, reading, updating,
 * activating and listing services, managing their credentials and permissions, service-to-service
 * grants, usage statistics and user access. Every public method follows the same path: log the
 * call, build one request message, send it through RetryHelper.ExecuteWithRetryAsync with a fresh
 * deadline on each attempt, then turn the protobuf response into a client model. A response whose
 * Success flag is false comes back as a normal result with Success = false rather than as an
 * exception. An RpcException is logged and translated by MapRpcException into a client exception.
 * Any other exception is logged and wrapped in AuthClientException. The only shared state is the
 * injected client, options snapshot, logger and mapper, all read-only after construction.
 */
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Extensions;
using AuthClient.Helpers;
using AuthClient.Models.Responses;
using AuthClient.Models.Service;
using AuthClient.Services.Interfaces;
using AuthServer.Contracts;
using AutoMapper;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Реализация сервиса управления сервисами.
/// </summary>
public class ServiceManagementService : IServiceManagementService
{
    /// <summary>
    /// Generated gRPC stub that every public method calls; one instance serves all operations.
    /// </summary>
    private readonly AuthServer.Contracts.ServiceManagementService.ServiceManagementServiceClient _grpcClient;
    /// <summary>
    /// Options snapshot taken once in the constructor; OperationTimeout sets each attempt's
    /// deadline and Retry configures RetryHelper, so later changes to the options source are not
    /// seen by this instance.
    /// </summary>
    private readonly AuthClientOptions _options;
    private readonly ILogger<ServiceManagementService> _logger;
    /// <summary>
    /// AutoMapper instance used for ServiceInfo, service-to-service permission and RoleInfo
    /// conversions; other models are projected by hand in the methods.
    /// </summary>
    private readonly IMapper _mapper;

    /// <summary>
    /// All four dependencies are required; a null for any of them fails construction with
    /// ArgumentNullException naming that parameter.
    /// </summary>
    public ServiceManagementService(
        AuthServer.Contracts.ServiceManagementService.ServiceManagementServiceClient grpcClient,
        IOptions<AuthClientOptions> options,
        ILogger<ServiceManagementService> logger,
        IMapper mapper)
    {
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        // The null-conditional covers both a null IOptions and a null Value, so either case throws
        // ArgumentNullException for options.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    /// <inheritdoc />
    public async Task<ServiceResult> RegisterServiceAsync(
        string code,
        string name,
        string description,
        CancellationToken cancellationToken = default)
    {
        // RegisterServiceAsync has three exits: a failed-result object when the server reports
        // failure, a success result with the mapped service, or an exception from one of the two
        // catch blocks.
        try
        {
            _logger.LogInformation("Регистрация сервиса: {Code} - {Name}", code, name);

            // The request is built once outside the retry lambda, so every attempt resends the
            // same message; a null description is sent as an empty string.
            var request = new RegisterServiceRequest
            {
                Code = code,
                Name = name,
                Description = description ?? string.Empty
            };

            // The deadline is computed inside the lambda, so each attempt gets the full
            // OperationTimeout from its own start rather than sharing one deadline across retries.
            // Registration passes RetryHelper.ShouldRetryNonIdempotentGrpcError instead of this
            // class's ShouldRetryGrpcError.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                    await _grpcClient.RegisterServiceAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                _options.Retry,
                RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken).ConfigureAwait(false);

            // A server-side refusal comes back in the response body, not as an RpcException, so it
            // is returned to the caller without throwing; callers must inspect Success.
            if (!response.Success)
            {
                _logger.LogWarning(
                    "Регистрация сервиса не удалась: {Message}",
                    response.Message);

                // The failure result carries only the server message; Service stays unset.
                return new ServiceResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // A successful response may still lack a Service message; in that case the result has
            // Success = true and Service = null.
            var service = response.Service != null
                ? _mapper.Map<ServiceInfo>(response.Service)
                : null;

            // service?.Id logs null when the response carried no service.
            _logger.LogInformation(
                "Сервис успешно зарегистрирован: {ServiceId}",
                service?.Id);

            return new ServiceResult
            {
                Success = true,
                Message = response.Message,
                Service = service
            };
        }
        catch (RpcException rpcEx)
        {
            // Reached when an RpcException escapes RetryHelper, either because the predicate
            // refused a retry or because attempts ran out.
            _logger.LogError(
                rpcEx,
                "gRPC ошибка при регистрации сервиса");

            // The mapped exception is thrown from inside this catch block, so the following catch
            // (Exception) does not see it and it reaches the caller unwrapped.
            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Неожиданная ошибка при регистрации сервиса");

            // Any non-RpcException, such as a mapping failure from AutoMapper, is wrapped with the
            // original as InnerException.
            throw new AuthClientException("Ошибка регистрации сервиса", ex);
        }
    }

    /// <inheritdoc />
    public async Task<ServiceResult> GetServiceAsync(
        string serviceId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Получение сервиса: {ServiceId}",
                serviceId);

            var request = new GetServiceRequest
            {
                ServiceId = serviceId
            };

            // Reading a service uses ShouldRetryGrpcError, so Unavailable, DeadlineExceeded,
            // Aborted, Internal and ResourceExhausted all lead to another attempt.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                    await _grpcClient.GetServiceAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // As in registration, a server-reported failure is returned as a result with Success =
            // false instead of an exception.
            if (!response.Success)
            {
                _logger.LogWarning(
                    "Получение сервиса не удалось: {Message}",
                    response.Message);

                return new ServiceResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // Service may be null even when Success is true, if the server omitted it.
            var service = response.Service != null
                ? _mapper.Map<ServiceInfo>(response.Service)
                : null;

            // Unlike the write operations, a successful read logs nothing beyond the initial
            // Information entry.
            return new ServiceResult
            {
                Success = true,
                Message = response.Message,
                Service = service
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(
                rpcEx,
                "gRPC ошибка при получении сервиса");

            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Неожиданная ошибка при получении сервиса");

            throw new AuthClientException("Ошибка получения сервиса", ex);
        }
    }

    /// <inheritdoc />
    public async Task<ServiceResult> UpdateServiceAsync(
        string serviceId,
        string name,
        string description,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Обновление сервиса: {ServiceId}",
                serviceId);

            // Only description is coalesced; serviceId and name are passed as given.
            var request = new UpdateServiceRequest
            {
                ServiceId = serviceId,
                Name = name,
                Description = description ?? string.Empty
            };

            // Update goes through ShouldRetryGrpcError, so a failed attempt with one of its
            // retryable codes causes the same update request to be sent again.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                    await _grpcClient.UpdateServiceAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning(
                    "Обновление сервиса не удалось: {Message}",
                    response.Message);

                return new ServiceResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // The returned service reflects what the server sent back, which may be null on
            // success.
            var service = response.Service != null
                ? _mapper.Map<ServiceInfo>(response.Service)
                : null;

            // The success log uses the caller's serviceId, not an id from the response.
            _logger.LogInformation(
                "Сервис успешно обновлен: {ServiceId}",
                serviceId);

            return new ServiceResult
            {
                Success = true,
                Message = response.Message,
                Service = service
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(
                rpcEx,
                "gRPC ошибка при обновлении сервиса");

            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Неожиданная ошибка при обновлении сервиса");

            throw new AuthClientException("Ошибка обновления сервиса", ex);
        }
    }

    /// <inheritdoc />
    public async Task<OperationResult> ActivateServiceAsync(
        string serviceId,
        CancellationToken cancellationToken = default)
    {
        // Activation and deactivation return OperationResult, which has no service payload; both
        // server outcomes produce a returned result and only exceptions leave through the catch
        // blocks.
        try
        {
            _logger.LogInformation(
                "Активация сервиса: {ServiceId}",
                serviceId);

            var request = new ActivateServiceRequest
            {
                ServiceId = serviceId
            };

            // Activation is retried under ShouldRetryGrpcError, so an attempt that ends with, for
            // example, Internal is followed by resending the same activation request.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                    await _grpcClient.ActivateServiceAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // The branch only chooses the log level; the result built below is the same shape for
            // both outcomes.
            if (!response.Success)
            {
                _logger.LogWarning(
                    "Активация сервиса не удалась: {Message}",
                    response.Message);
            }
            else
            {
                _logger.LogInformation(
                    "Сервис успешно активирован: {ServiceId}",
                    serviceId);
            }

            // Success and Message are copied straight from the server response.
            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(
                rpcEx,
                "gRPC ошибка при активации сервиса");

            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Неожиданная ошибка при активации сервиса");

            throw new AuthClientException("Ошибка активации сервиса", ex);
        }
    }

    /// <inheritdoc />
    public async Task<OperationResult> DeactivateServiceAsync(
        string serviceId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Деактивация сервиса: {ServiceId}",
                serviceId);

            var request = new DeactivateServiceRequest
            {
                ServiceId = serviceId
            };

            // Same retry and deadline handling as activation, with DeactivateServiceRequest.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                    await _grpcClient.DeactivateServiceAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Failure is logged as a warning and still returned normally; no exception is raised
            // for Success = false.
            if (!response.Success)
            {
                _logger.LogWarning(
                    "Деактивация сервиса не удалась: {Message}",
                    response.Message);
            }
            else
            {
                _logger.LogInformation(
                    "Сервис успешно деактивирован: {ServiceId}",
                    serviceId);
            }

            // The caller receives the server's Success flag and Message unchanged.
            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(
                rpcEx,
                "gRPC ошибка при деактивации сервиса");

            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Неожиданная ошибка при деактивации сервиса");

            throw new AuthClientException("Ошибка деактивации сервиса", ex);
        }
    }

    /// <inheritdoc />
    public async Task<ServicesListResult> ListServicesAsync(
        int page = 1,
        int pageSize = 50,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Получение списка сервисов: page={Page}, pageSize={PageSize}",
                page, pageSize);

            // page and pageSize are forwarded without range checks; the defaults are page 1 with
            // 50 items.
            var request = new ListServicesRequest
            {
                Page = page,
                PageSize = pageSize
            };

            // Listing uses ShouldRetryGrpcError with a fresh deadline on each attempt.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                    await _grpcClient.ListServicesAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Each protobuf service is mapped to ServiceInfo in server order; an empty Services
            // collection yields an empty list.
            var services = response.Services
                .Select(s =>
                {
                    return _mapper.Map<ServiceInfo>(s);
                })
                .ToList();

            // Count is the number of services on this page, TotalCount the server's figure; with
            // 120 services and pageSize 50, page 3 logs 20 of 120.
            _logger.LogInformation(
                "Получено {Count} сервисов из {TotalCount}",
                services.Count,
                response.TotalCount);

            // The response's own Success field is not read here; any response that arrives is
            // reported as success with a fixed message, and Page and PageSize echo the caller's
            // arguments.
            return new ServicesListResult
            {
                Success = true,
                Message = "Services retrieved successfully",
                Services = services,
                TotalCount = response.TotalCount,
                Page = page,
                PageSize = pageSize
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(
                rpcEx,
                "gRPC ошибка при получении списка сервисов");

            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Неожиданная ошибка при получении списка сервисов");

            throw new AuthClientException("Ошибка получения списка сервисов", ex);
        }
    }

    /// <inheritdoc />
    public async Task<ServiceCredentialsResult> RegenerateCredentialsAsync(
        string serviceId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Генерация новых учетных данных для сервиса: {ServiceId}",
                serviceId);

            var request = new RegenerateCredentialsRequest
            {
                ServiceId = serviceId
            };

            // Regenerating credentials uses ShouldRetryGrpcError, so a retryable failure causes
            // the regenerate request to be sent again.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                    await _grpcClient.RegenerateCredentialsAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // On server-reported failure the result has no Credentials object.
            if (!response.Success)
            {
                _logger.LogWarning(
                    "Генерация учетных данных не удалась: {Message}",
                    response.Message);

                return new ServiceCredentialsResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // ApiKey and ApiSecret are copied as received; no other credential fields are set.
            var credentials = new ServiceCredentials
            {
                ApiKey = response.ApiKey,
                ApiSecret = response.ApiSecret
            };

            // Only the service id is logged; the key and secret are not written to the log.
            _logger.LogInformation(
                "Учетные данные успешно сгенерированы для сервиса: {ServiceId}",
                serviceId);

            return new ServiceCredentialsResult
            {
                Success = true,
                Message = response.Message,
                Credentials = credentials
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(
                rpcEx,
                "gRPC ошибка при генерации учетных данных");

            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Неожиданная ошибка при генерации учетных данных");

            throw new AuthClientException("Ошибка генерации учетных данных", ex);
        }
    }

    /// <inheritdoc />
    public async Task<OperationResult> AssignPermissionToServiceAsync(
        string serviceId,
        string permissionId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Назначение разрешения {PermissionId} сервису {ServiceId}",
                permissionId, serviceId);

            // The assignment is identified by the pair of serviceId and permissionId, both passed
            // as given.
            var request = new AssignPermissionRequest
            {
                ServiceId = serviceId,
                PermissionId = permissionId
            };

            // Assignment is retried under ShouldRetryGrpcError with a per-attempt deadline.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                    await _grpcClient.AssignPermissionToServiceAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Both branches fall through to the same result; the branch only picks Warning or
            // Information.
            if (!response.Success)
            {
                _logger.LogWarning(
                    "Назначение разрешения сервису не удалось: {Message}",
                    response.Message);
            }
            else
            {
                _logger.LogInformation(
                    "Разрешение успешно назначено сервису");
            }

            // Success and Message come straight from the server response.
            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(
                rpcEx,
                "gRPC ошибка при назначении разрешения сервису");

            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Неожиданная ошибка при назначении разрешения сервису");

            throw new AuthClientException("Ошибка назначения разрешения сервису", ex);
        }
    }

    /// <inheritdoc />
    public async Task<OperationResult> RemovePermissionFromServiceAsync(
        string serviceId,
        string permissionId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Удаление разрешения {PermissionId} у сервиса {ServiceId}",
                permissionId, serviceId);

            // Removal sends the same pair of identifiers as assignment, in
            // RemovePermissionRequest.
            var request = new RemovePermissionRequest
            {
                ServiceId = serviceId,
                PermissionId = permissionId
            };

            // Retries follow ShouldRetryGrpcError, so a retryable failure resends the same removal
            // request.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                    await _grpcClient.RemovePermissionFromServiceAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // A server-reported failure is logged and returned, not thrown.
            if (!response.Success)
            {
                _logger.LogWarning(
                    "Удаление разрешения у сервиса не удалось: {Message}",
                    response.Message);
            }
            else
            {
                _logger.LogInformation(
                    "Разрешение успешно удалено у сервиса");
            }

            // The result mirrors the server's Success and Message.
            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(
                rpcEx,
                "gRPC ошибка при удалении разрешения у сервиса");

            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Неожиданная ошибка при удалении разрешения у сервиса");

            throw new AuthClientException("Ошибка удаления разрешения у сервиса", ex);
        }
    }

    /// <inheritdoc />
    public async Task<ServicePermissionsResult> GetServicePermissionsAsync(
        string serviceId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Получение разрешений сервиса: {ServiceId}",
                serviceId);

            var request = new GetServicePermissionsRequest
            {
                ServiceId = serviceId
            };

            // Reading permissions uses ShouldRetryGrpcError and a fresh deadline on each attempt.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                    await _grpcClient.GetServicePermissionsAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // On failure Permissions stays unset in the returned result.
            if (!response.Success)
            {
                _logger.LogWarning(
                    "Получение разрешений сервиса не удалось: {Message}",
                    response.Message);

                return new ServicePermissionsResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // Permissions are projected by hand into Models.Role.PermissionInfo instead of through
            // the mapper; CreateDate is converted with ToDateTime, and every other field is copied
            // as is.
            var permissions = response.Permissions
                .Select(p => new Models.Role.PermissionInfo
                {
                    Id = p.Id,
                    Code = p.Code,
                    Name = p.Name,
                    Description = p.Description,
                    ServiceId = p.ServiceId,
                    CreateDate = p.CreateDate.ToDateTime()
                })
                .ToList();

            // The log reports the number of projected permissions; zero is logged when the server
            // returned none.
            _logger.LogInformation(
                "Получено {Count} разрешений для сервиса {ServiceId}",
                permissions.Count, serviceId);

            return new ServicePermissionsResult
            {
                Success = true,
                Message = response.Message,
                Permissions = permissions
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(
                rpcEx,
                "gRPC ошибка при получении разрешений сервиса");

            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Неожиданная ошибка при получении разрешений сервиса");

            throw new AuthClientException("Ошибка получения разрешений сервиса", ex);
        }
    }

    /// <inheritdoc />
    public async Task<ServiceUsageStatsResult> GetServiceUsageStatsAsync(
        string serviceId,
        DateTime? startDate = default,
        DateTime? endDate = default,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Получение статистики использования сервиса: {ServiceId}",
                serviceId);

            // A missing startDate or endDate is sent as 0. A supplied DateTime is wrapped in a
            // DateTimeOffset, which uses a zero offset for Utc kind and the local offset for Local
            // or Unspecified kind, then converted to whole Unix seconds with any fraction dropped.
            // For example, a Utc value one hour after the Unix epoch becomes 3600.
            var request = new GetServiceUsageStatsRequest
            {
                ServiceId = serviceId,
                StartDate = startDate.HasValue ? new DateTimeOffset(startDate.Value).ToUnixTimeSeconds() : 0,
                EndDate = endDate.HasValue ? new DateTimeOffset(endDate.Value).ToUnixTimeSeconds() : 0
            };

            // Statistics are read under ShouldRetryGrpcError with a per-attempt deadline.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                    await _grpcClient.GetServiceUsageStatsAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // A server-reported failure returns a result with no Stats object.
            if (!response.Success)
            {
                _logger.LogWarning(
                    "Получение статистики не удалось: {Message}",
                    response.Message);

                return new ServiceUsageStatsResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // The three totals are copied directly. The per-user and per-caller breakdowns are
            // projected into new lists in server order, and empty repeated fields give empty
            // lists.
            var stats = new ServiceUsageStats
            {
                TotalRequests = response.TotalRequests,
                SuccessfulRequests = response.SuccessfulRequests,
                FailedRequests = response.FailedRequests,
                UsageByUser = response.UsageByUser.Select(u => new ServiceUsageByUser
                {
                    UserId = u.UserId,
                    Username = u.Username,
                    RequestCount = u.RequestCount
                }).ToList(),
                UsageByCaller = response.UsageByCaller.Select(c => new ServiceUsageByCaller
                {
                    ServiceId = c.ServiceId,
                    ServiceName = c.ServiceName,
                    RequestCount = c.RequestCount
                }).ToList()
            };

            // Only TotalRequests is logged; the breakdowns are not.
            _logger.LogInformation(
                "Получена статистика использования сервиса: всего запросов={Total}",
                stats.TotalRequests);

            return new ServiceUsageStatsResult
            {
                Success = true,
                Message = response.Message,
                Stats = stats
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(
                rpcEx,
                "gRPC ошибка при получении статистики сервиса");

            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Неожиданная ошибка при получении статистики сервиса");

            throw new AuthClientException("Ошибка получения статистики сервиса", ex);
        }
    }

    /// <inheritdoc />
    public async Task<ServiceToServicePermissionResult> GrantServiceToServicePermissionAsync(
        string sourceServiceId,
        string targetServiceId,
        string permissionCode,
        string? description = null,
        DateTime? expiryDate = default,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Предоставление S2S разрешения: {SourceServiceId} -> {TargetServiceId}, permission: {PermissionCode}",
                sourceServiceId, targetServiceId, permissionCode);

            // expiryDate follows the same conversion as the statistics dates: absent becomes 0,
            // otherwise whole Unix seconds. The permissionCode argument fills the request's
            // PermissionId field, and a null description is sent as empty.
            var request = new GrantServiceToServicePermissionRequest
            {
                SourceServiceId = sourceServiceId,
                TargetServiceId = targetServiceId,
                PermissionId = permissionCode,
                ExpirationDate = expiryDate.HasValue ? new DateTimeOffset(expiryDate.Value).ToUnixTimeSeconds() : 0,
                Description = description ?? string.Empty
            };

            // Granting uses RetryHelper.ShouldRetryNonIdempotentGrpcError rather than
            // ShouldRetryGrpcError, so its retry decisions follow that helper instead of the
            // status list in this class.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                    await _grpcClient.GrantServiceToServicePermissionAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                _options.Retry,
                RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken).ConfigureAwait(false);

            // A refused grant is returned as Success = false with the server message.
            if (!response.Success)
            {
                _logger.LogWarning(
                    "Не удалось предоставить S2S разрешение: {Message}",
                    response.Message);

                return new ServiceToServicePermissionResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // The log uses PermissionId from the response.
            _logger.LogInformation(
                "S2S разрешение успешно предоставлено: {PermissionId}",
                response.PermissionId);

            return new ServiceToServicePermissionResult
            {
                Success = true,
                Message = response.Message,
                Permission = null
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(
                rpcEx,
                "gRPC ошибка при предоставлении S2S разрешения");

            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Неожиданная ошибка при предоставлении S2S разрешения");

            throw new AuthClientException("Не удалось предоставить S2S разрешение", ex);
        }
    }

    /// <inheritdoc />
    public async Task<OperationResult> RevokeServiceToServicePermissionAsync(
        string permissionId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Отзыв S2S разрешения: {PermissionId}",
                permissionId);

            // Revocation identifies the grant only by its permission id.
            var request = new RevokeServiceToServicePermissionRequest
            {
                PermissionId = permissionId
            };

            // Revocation uses ShouldRetryGrpcError, so a retryable failure resends the revoke
            // request.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                    await _grpcClient.RevokeServiceToServicePermissionAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Unlike the other write methods, both outcomes are logged at Information level, with
            // the Success flag included in the entry.
            _logger.LogInformation(
                "S2S разрешение отозвано: {PermissionId}, success: {Success}",
                permissionId, response.Success);

            // The server's Success and Message pass through unchanged.
            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(
                rpcEx,
                "gRPC ошибка при отзыве S2S разрешения");

            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Неожиданная ошибка при отзыве S2S разрешения");

            throw new AuthClientException("Не удалось отозвать S2S разрешение", ex);
        }
    }

    /// <inheritdoc />
    public async Task<ServiceToServicePermissionsListResult> ListServiceToServicePermissionsAsync(
        string? sourceServiceId = null,
        string? targetServiceId = null,
        int page = 1,
        int pageSize = 50,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Получение списка S2S разрешений: source={SourceServiceId}, target={TargetServiceId}, page={Page}",
                sourceServiceId, targetServiceId, page);

            // Null filters are sent as empty strings, and OnlyActive is always true here.
            var request = new ListServiceToServicePermissionsRequest
            {
                SourceServiceId = sourceServiceId ?? string.Empty,
                TargetServiceId = targetServiceId ?? string.Empty,
                OnlyActive = true,
                Page = page,
                PageSize = pageSize
            };

            // Retries and deadline follow the same pattern as the other list calls.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                    await _grpcClient.ListServiceToServicePermissionsAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Each protobuf grant is converted with the mapper to
            // Models.ServiceToService.ServiceToServicePermission, keeping server order.
            var permissions = response.Permissions.Select(p => _mapper.Map<Models.ServiceToService.ServiceToServicePermission>(p)).ToList();

            _logger.LogInformation(
                "Получено {Count} S2S разрешений",
                permissions.Count);

            // The response's Success field is not consulted; an arrived response is reported as
            // success with a fixed message, and Page and PageSize echo the arguments.
            return new ServiceToServicePermissionsListResult
            {
                Success = true,
                Message = "S2S permissions retrieved successfully",
                Permissions = permissions,
                TotalCount = permissions.Count,
                Page = page,
                PageSize = pageSize
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(
                rpcEx,
                "gRPC ошибка при получении списка S2S разрешений");

            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Неожиданная ошибка при получении списка S2S разрешений");

            throw new AuthClientException("Не удалось получить список S2S разрешений", ex);
        }
    }

    /// <inheritdoc />
    public async Task<ServiceAccessibleUsersResult> GetServiceAccessibleUsersAsync(
        string serviceId,
        int page = 1,
        int pageSize = 50,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Получение пользователей с доступом к сервису: {ServiceId}, page={Page}",
                serviceId, page);

            // page and pageSize are forwarded unchecked, with the same defaults as
            // ListServicesAsync.
            var request = new GetServiceAccessibleUsersRequest
            {
                ServiceId = serviceId,
                Page = page,
                PageSize = pageSize
            };

            // Read operation under ShouldRetryGrpcError with a per-attempt deadline.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                    await _grpcClient.GetServiceAccessibleUsersAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Users.Count is the size of this page; TotalCount is the server-supplied total across
            // pages.
            _logger.LogInformation(
                "Получено {Count} пользователей с доступом к сервису из {TotalCount}",
                response.Users.Count,
                response.TotalCount);

            // Each user is projected by hand while its roles go through the mapper to
            // Models.Role.RoleInfo. The response's Success field is not read, so the result always
            // reports success.
            return new ServiceAccessibleUsersResult
            {
                Success = true,
                Message = "Service accessible users retrieved successfully",
                Users = response.Users.Select(u => new Models.ServiceAccess.ServiceAccessibleUser
                {
                    UserId = u.UserId,
                    Username = u.Username,
                    Email = u.Email,
                    Roles = u.Roles.Select(r => _mapper.Map<Models.Role.RoleInfo>(r)).ToList(),
                    OrganizationName = u.OrganizationName
                }).ToList(),
                TotalCount = response.TotalCount,
                Page = page,
                PageSize = pageSize
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(
                rpcEx,
                "gRPC ошибка при получении пользователей сервиса");

            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Неожиданная ошибка при получении пользователей сервиса");

            throw new AuthClientException("Не удалось получить пользователей сервиса", ex);
        }
    }

    /// <inheritdoc />
    public async Task<UserServiceAccessCheckResult> CheckUserAccessToServiceAsync(
        string serviceId,
        string userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Проверка доступа пользователя к сервису: user={UserId}, service={ServiceId}",
                userId, serviceId);

            var request = new CheckUserAccessToServiceRequest
            {
                ServiceId = serviceId,
                UserId = userId
            };

            // Checking access uses ShouldRetryGrpcError, so a transient status leads to another
            // attempt before any answer is returned.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                    await _grpcClient.CheckUserAccessToServiceAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Only HasAccess is logged; DenialReason is passed on to the caller without being
            // logged.
            _logger.LogInformation(
                "Проверка доступа завершена: hasAccess={HasAccess}",
                response.HasAccess);
            // Success = true means the check completed, not that access was granted; a denied user
            // gives Success = true with HasAccess = false and the server's DenialReason.
            return new UserServiceAccessCheckResult
            {
                Success = true,
                Message = response.Message,
                HasAccess = response.HasAccess,
                DenialReason = response.DenialReason
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(
                rpcEx,
                "gRPC ошибка при проверке доступа пользователя к сервису");

            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Неожиданная ошибка при проверке доступа пользователя к сервису");

            throw new AuthClientException("Не удалось проверить доступ пользователя к сервису", ex);
        }
    }

    /// <inheritdoc />
    public async Task<UserServicesResult> GetUserServicesAsync(
        string userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Получение списка сервисов пользователя: {UserId}",
                userId);

            var request = new GetUserServicesRequest
            {
                UserId = userId
            };

            // Read operation under ShouldRetryGrpcError with a per-attempt deadline.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                    await _grpcClient.GetUserServicesAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Each entry keeps OrganizationId and also gets a one-element Organizations list
            // holding that same id. Roles are reduced to their names, and Permissions is copied
            // into a new list.
            var services = response.Services.Select(s => new Models.Auth.UserServiceAccess
            {
                ServiceId = s.ServiceId,
                ServiceName = s.ServiceName,
                ServiceCode = s.ServiceCode,
                OrganizationId = s.OrganizationId,
                OrganizationName = s.OrganizationName,
                Organizations = new List<string> { s.OrganizationId },
                Roles = s.Roles.Select(r => r.Name).ToList(),
                Permissions = s.Permissions.ToList(),
                IsPrimaryOrganization = s.IsPrimaryOrganization
            }).ToList();

            // Count reflects the projected services; an empty response logs zero and returns an
            // empty list.
            _logger.LogInformation(
                "Получено {Count} сервисов для пользователя",
                services.Count);

            // As with the other list methods, any response that arrives is reported as success
            // with a fixed message.
            return new UserServicesResult
            {
                Success = true,
                Message = "User services retrieved successfully",
                Services = services
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(
                rpcEx,
                "gRPC ошибка при получении сервисов пользователя");

            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Неожиданная ошибка при получении сервисов пользователя");

            throw new AuthClientException("Не удалось получить сервисы пользователя", ex);
        }
    }

    #region Private Methods

    /// <summary>
    /// Определяет, нужно ли повторять попытку при gRPC ошибке.
    /// </summary>
    private bool ShouldRetryGrpcError(Exception exception)
    {
        // Only these gRPC status codes are retried: Unavailable, DeadlineExceeded, Aborted,
        // Internal and ResourceExhausted. Any other code, such as InvalidArgument, NotFound,
        // PermissionDenied or Unauthenticated, fails on the first attempt and goes straight to
        // MapRpcException. Adding a code here makes every method in this class but service
        // registration and grants, which retry only on Unavailable, retry it.
        if (exception is RpcException rpcEx)
        {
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

        // Exceptions that are not RpcException are judged by RetryHelper.IsTransientError.
        return RetryHelper.IsTransientError(exception);
    }

    /// <summary>
    /// Преобразует gRPC исключение в исключение клиента.
    /// </summary>
    private Exception MapRpcException(RpcException ex)
    {
        // Translates a status code into the exception the caller sees. NotFound always yields the
        // "service not found" message, whichever operation failed. InvalidArgument and the
        // fallback case append the server's Status.Detail; for example, InvalidArgument with
        // detail "bad id" becomes "Некорректные параметры: bad id". DeadlineExceeded reports the
        // configured OperationTimeout rather than the time actually spent. Codes without their own
        // case, such as Internal, Aborted or ResourceExhausted, become
        // ServerCommunicationException with the RpcException as inner exception.
        return ex.StatusCode switch
        {
            StatusCode.PermissionDenied =>
                AuthorizationException.InsufficientPermissions(),
            StatusCode.NotFound =>
                new AuthClientException("Сервис не найден"),
            StatusCode.AlreadyExists =>
                new AuthClientException("Сервис уже существует"),
            StatusCode.InvalidArgument =>
                new AuthClientException("Некорректные параметры: " + ex.Status.Detail),
            StatusCode.Unavailable =>
                ServerCommunicationException.ServerUnavailable(ex),
            StatusCode.DeadlineExceeded =>
                ServerCommunicationException.Timeout(_options.OperationTimeout),
            StatusCode.Unauthenticated =>
                new AuthenticationException("Требуется аутентификация"),
            _ =>
                new ServerCommunicationException("Ошибка сервера: " + ex.Status.Detail, ex)
        };
    }

    #endregion
}
