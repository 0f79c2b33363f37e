/*
 * Wraps three user-and-service access queries to the auth server's service-management gRPC API
 * behind an in-memory cache. Each public method builds a cache key from all its arguments and
 * returns a cached result when present; otherwise it sends one request through RetryHelper with
 * ShouldRetryGrpcError as the retry filter and a per-attempt deadline from OperationTimeout.
 * Successful replies are mapped and cached, while replies with Success false come back as failure
 * results and are not cached. RpcExceptions leave as AuthClientException through MapRpcException,
 * and any other exception is wrapped in one.
 */
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Helpers;
using AuthClient.Models.Responses;
using AuthServer.Contracts;
using Grpc.Core;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using AuthClient.Services.Interfaces;
using AutoMapper;
using AuthClient.Extensions;

namespace AuthClient.Services.Implementations;

/// <inheritdoc />
public class ServiceUserAccessService : IServiceUserAccessService
{
    private readonly AuthServer.Contracts.ServiceManagementService.ServiceManagementServiceClient _grpcClient;
    /// <summary>
    /// Holds options.Value taken once at construction; it is not re-read on later calls.
    /// </summary>
    private readonly AuthClientOptions _options;
    private readonly ILogger<ServiceUserAccessService> _logger;
    /// <summary>
    /// Keys written here all begin with CacheKeyPrefix, keeping them apart from other entries in
    /// the same IMemoryCache.
    /// </summary>
    private readonly IMemoryCache _cache;
    private readonly IMapper _mapper;

    private const string CacheKeyPrefix = "ServiceUserAccess_";
    /// <summary>
    /// Lifetime for cached user lists and user service lists; the per-user access check uses a
    /// shorter two minutes.
    /// </summary>
    private static readonly TimeSpan DefaultCacheDuration = TimeSpan.FromMinutes(5);

    public ServiceUserAccessService(
        AuthServer.Contracts.ServiceManagementService.ServiceManagementServiceClient grpcClient,
        IOptions<AuthClientOptions> options,
        ILogger<ServiceUserAccessService> logger,
        IMemoryCache cache,
        IMapper mapper)
    {
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    #region IServiceUserAccessService Implementation

    /// <inheritdoc />
    public async Task<ServiceAccessibleUsersResult> GetServiceAccessibleUsersAsync(string serviceId,
        int page = 1, int pageSize = 50, string? systemRoleId = null, string? organizationId = null,
        bool includeInactive = false, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Получение пользователей, доступных сервису: ServiceId={ServiceId}, Page={Page}, PageSize={PageSize}, SystemRoleId={SystemRoleId}, OrganizationId={OrganizationId}",
                serviceId, page, pageSize, systemRoleId, organizationId);

            // Every argument is part of the key, so each page and filter combination is cached on
            // its own. A null filter prints as nothing, so null and empty share an entry, matching
            // the request, which also sends empty for null. For example serviceId svc, page 1,
            // pageSize 50, no filters and includeInactive false give
            // ServiceUserAccess_Users_svc_1_50___False.
            var cacheKey = $"{CacheKeyPrefix}Users_{serviceId}_{page}_{pageSize}_{systemRoleId}_{organizationId}_{includeInactive}";

            if (_cache.TryGetValue(cacheKey, out ServiceAccessibleUsersResult? cachedResult))
            {
                _logger.LogDebug("Результат получен из кэша: {CacheKey}", cacheKey);
                // A hit returns the same cached instance to every caller until it expires, with no
                // server call or retry.
                return cachedResult!;
            }

            var request = new GetServiceAccessibleUsersRequest
            {
                ServiceId = serviceId,
                Page = page,
                PageSize = pageSize,
                RoleId = systemRoleId ?? string.Empty,
                OrganizationId = organizationId ?? string.Empty,
                IncludeInactive = includeInactive
            };

            // Используем Helper для повторных попыток
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    // The deadline is computed inside the lambda, so each attempt the helper makes
                    // gets its own full OperationTimeout rather than sharing one.
                    return await _grpcClient.GetServiceAccessibleUsersAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // A server-side refusal is returned, not thrown, and is left uncached so the next call
            // asks the server again.
            if (!response.Success)
            {
                _logger.LogWarning("Получение пользователей, доступных сервису, не удалось: {Message}", response.Message);
                
                return new ServiceAccessibleUsersResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            var users = response.Users.Select(u => _mapper.Map<Models.ServiceAccess.ServiceAccessibleUser>(u)).ToList();

            _logger.LogInformation(
                "Получено {Count} пользователей из {TotalCount}",
                users.Count, response.TotalCount);

            // Page, PageSize and ServiceId come from the reply, so they may differ from the
            // requested values that form the cache key.
            var result = new ServiceAccessibleUsersResult
            {
                Success = true,
                Message = response.Message,
                Users = users,
                TotalCount = response.TotalCount,
                Page = response.Page,
                PageSize = response.PageSize,
                ServiceId = response.ServiceId,
                ServiceName = response.ServiceName
            };

            // Кэшируем результат
            _cache.Set(cacheKey, result, DefaultCacheDuration);

            return result;
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(rpcEx, "gRPC ошибка при получении пользователей, доступных сервису");
            // MapRpcException only builds the exception; it is thrown here with the gRPC exception
            // kept as its inner exception.
            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении пользователей, доступных сервису");
            // Everything else, mapping errors included, is wrapped with the original as the inner
            // exception.
            throw new AuthClientException("Ошибка получения пользователей, доступных сервису", ex);
        }
    }

    #endregion

    #region User Access Check Methods

    /// <inheritdoc />
    public async Task<UserServiceAccessCheckResult> CheckUserAccessToServiceAsync(
        string userId, 
        string serviceId, 
        string? organizationId = null, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Проверка доступа пользователя к сервису: UserId={UserId}, ServiceId={ServiceId}, OrganizationId={OrganizationId}",
                userId, serviceId, organizationId);

            // OrganizationId is the only optional part; with none given the key ends in an
            // underscore, for example ServiceUserAccess_Check_u1_s1_.
            var cacheKey = $"{CacheKeyPrefix}Check_{userId}_{serviceId}_{organizationId}";

            if (_cache.TryGetValue(cacheKey, out UserServiceAccessCheckResult? cachedResult))
            {
                _logger.LogDebug("Результат получен из кэша: {CacheKey}", cacheKey);
                return cachedResult!;
            }

            var request = new CheckUserAccessToServiceRequest
            {
                UserId = userId,
                ServiceId = serviceId,
                OrganizationId = organizationId ?? string.Empty
            };

            // Используем Helper для повторных попыток
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.CheckUserAccessToServiceAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // A failed call reports HasAccess false and is not cached, so it is not remembered as
            // a denial on later calls.
            if (!response.Success)
            {
                _logger.LogWarning("Проверка доступа пользователя к сервису не удалась: {Message}", response.Message);

                return new UserServiceAccessCheckResult
                {
                    Success = false,
                    Message = response.Message,
                    HasAccess = false
                };
            }

            // Маппинг ролей
            var roles = response.Roles.Select(r => _mapper.Map<Models.Role.RoleInfo>(r)).ToList();

            _logger.LogInformation(
                "Доступ пользователя к сервису: {HasAccess}",
                response.HasAccess);

            // Roles go through AutoMapper while permissions are copied as plain strings; the
            // result is then cached for two minutes rather than DefaultCacheDuration.
            var result = new UserServiceAccessCheckResult
            {
                Success = true,
                Message = response.Message,
                HasAccess = response.HasAccess,
                UserId = response.UserId,
                Username = response.Username,
                ServiceId = response.ServiceId,
                ServiceName = response.ServiceName,
                OrganizationId = response.OrganizationId,
                OrganizationName = response.OrganizationName,
                Roles = roles,
                Permissions = response.Permissions.ToList(),
                DenialReason = response.DenialReason
            };

            // Кэшируем результат (на 2 минуты, так как статус может изменяться)
            _cache.Set(cacheKey, result, TimeSpan.FromMinutes(2));

            return result;
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(rpcEx, "gRPC ошибка при проверке доступа пользователя к сервису");
            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при проверке доступа пользователя к сервису");
            throw new AuthClientException("Ошибка проверки доступа пользователя к сервису", ex);
        }
    }

    /// <inheritdoc />
    public async Task<UserServicesResult> GetUserServicesAsync(
        string userId, 
        string? organizationId = null, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Получение сервисов, доступных пользователю: UserId={UserId}, OrganizationId={OrganizationId}",
                userId, organizationId);

            // For user u1 without an organization the key is ServiceUserAccess_UserServices_u1_.
            var cacheKey = $"{CacheKeyPrefix}UserServices_{userId}_{organizationId}";

            if (_cache.TryGetValue(cacheKey, out UserServicesResult? cachedResult))
            {
                _logger.LogDebug("Результат получен из кэша: {CacheKey}", cacheKey);
                return cachedResult!;
            }

            var request = new GetUserServicesRequest
            {
                UserId = userId,
                OrganizationId = organizationId ?? string.Empty
            };

            // Используем Helper для повторных попыток
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.GetUserServicesAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Получение сервисов, доступных пользователю, не удалось: {Message}", response.Message);
                
                return new UserServicesResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // Маппинг сервисов
            var services = response.Services.Select(s => new Models.Auth.UserServiceAccess
            {
                ServiceId = s.ServiceId,
                ServiceName = s.ServiceName,
                ServiceCode = s.ServiceCode,
                OrganizationId = s.OrganizationId,
                OrganizationName = s.OrganizationName,
                Roles = s.Roles.Select(r => r.Name).ToList(),
                Permissions = s.Permissions.ToList()
            }).ToList();

            _logger.LogInformation(
                "Получено {Count} сервисов, доступных пользователю",
                services.Count);

            // Unlike the other two methods, services are built by hand, and each service's roles
            // are reduced to their names, so every other role field is dropped.
            var result = new UserServicesResult
            {
                Success = true,
                Message = response.Message,
                Services = services,
                UserId = response.UserId,
                Username = response.Username
            };

            // Кэшируем результат
            _cache.Set(cacheKey, result, DefaultCacheDuration);

            return result;
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(rpcEx, "gRPC ошибка при получении сервисов, доступных пользователю");
            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении сервисов, доступных пользователю");
            throw new AuthClientException("Ошибка получения сервисов, доступных пользователю", ex);
        }
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// RetryHelper uses this to decide whether another attempt is made. Only gRPC errors with one
    /// of the four codes below qualify; any other exception, and codes such as PermissionDenied or
    /// InvalidArgument, are rejected for retry.
    /// </summary>
    private bool ShouldRetryGrpcError(Exception exception)
    {
        if (exception is not RpcException rpcEx)
            return false;

        return rpcEx.StatusCode switch
        {
            StatusCode.Unavailable => true,    // Временная недоступность
            StatusCode.DeadlineExceeded => true, // Таймаут
            StatusCode.Internal => true,       // Внутренняя ошибка сервера
            StatusCode.ResourceExhausted => true, // Исчерпание ресурсов
            _ => false
        };
    }

    /// <summary>
    /// Returns rather than throws, so callers write throw MapRpcException(ex). Listed codes get a
    /// fixed message; any other code, Internal and ResourceExhausted among them, carries the
    /// server's status detail. The RpcException is always kept as the inner exception.
    /// </summary>
    private AuthClientException MapRpcException(RpcException ex)
    {
        return ex.StatusCode switch
        {
            StatusCode.PermissionDenied => new AuthClientException("Недостаточно прав для выполнения операции", ex),
            StatusCode.NotFound => new AuthClientException("Ресурс не найден", ex),
            StatusCode.AlreadyExists => new AuthClientException("Ресурс уже существует", ex),
            StatusCode.InvalidArgument => new AuthClientException("Неверные параметры запроса", ex),
            StatusCode.Unavailable => new AuthClientException("Сервис временно недоступен", ex),
            StatusCode.DeadlineExceeded => new AuthClientException("Превышено время ожидания ответа", ex),
            StatusCode.Unauthenticated => new AuthClientException("Ошибка аутентификации", ex),
            _ => new AuthClientException($"Ошибка gRPC: {ex.Status.Detail}", ex)
        };
    }

    #endregion
}
