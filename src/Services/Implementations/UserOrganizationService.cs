using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Extensions;
using AuthClient.Helpers;
using AuthClient.Models.Auth;
using AuthClient.Models.Organization;
using AuthClient.Models.Responses;
using AuthClient.Services.Interfaces;
using AuthServer.Contracts;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Реализация сервиса управления организациями пользователей через gRPC
/// Предоставляет функциональность для добавления/удаления пользователей из организаций,
/// установки основных организаций и получения информации о доступах к сервисам
/// </summary>
public class UserOrganizationService : IUserOrganizationService
{
    private readonly UserService.UserServiceClient _grpcClient;
    private readonly AuthClientOptions _options;
    private readonly ILogger<UserOrganizationService> _logger;

    /// <summary>
    /// Инициализирует новый экземпляр сервиса управления организациями пользователей
    /// </summary>
    /// <param name="grpcClient">gRPC клиент для взаимодействия с сервером аутентификации</param>
    /// <param name="options">Конфигурационные параметры клиента</param>
    /// <param name="logger">Логгер для записи событий</param>
    /// <exception cref="ArgumentNullException">Возникает при отсутствии обязательных параметров</exception>
    public UserOrganizationService(
        UserService.UserServiceClient grpcClient,
        IOptions<AuthClientOptions> options,
        ILogger<UserOrganizationService> logger)
    {
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        // Options are read once here, so later configuration changes do not reach this instance. A
        // null options wrapper and a null Value both throw.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Добавляет пользователя в организацию
    /// Включает повторные попытки выполнения и логирование операций
    /// </summary>
    /// <param name="userId">Идентификатор пользователя для добавления</param>
    /// <param name="organizationId">Идентификатор организации</param>
    /// <param name="cancellationToken">Токен для отмены операции</param>
    /// <returns>Результат операции добавления в организацию</returns>
    /// <exception cref="AuthClientException">Возникает при ошибках gRPC или других сбоях</exception>
    public async Task<OperationResult> AddUserToOrganizationAsync(string userId, string organizationId, CancellationToken cancellationToken = default)
    {
        // Every failure path leaves this method as an AuthClientException family type or as the
        // result of MapRpcException. Raw RpcException is never rethrown. The general catch also
        // wraps OperationCanceledException, so cancellation surfaces as AuthClientException.
        try
        {
            _logger.LogInformation("Добавление пользователя {UserId} в организацию {OrganizationId}", userId, organizationId);

            var request = new AddUserToOrganizationRequest
            {
                UserId = userId,
                OrganizationId = organizationId
            };

            // Выполнение запроса с повторными попытками
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.AddUserToOrganizationAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // Success false here is a normal answer from the server, not a transport error, so it
            // is logged as a warning and passed through without an exception.
            if (!response.Success)
            {
                _logger.LogWarning("Добавление пользователя в организацию не удалось: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Пользователь успешно добавлен в организацию");
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при добавлении пользователя в организацию");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при добавлении пользователя в организацию");
            throw new AuthClientException("Ошибка добавления пользователя в организацию", ex);
        }
    }

    /// <summary>
    /// Удаляет пользователя из организации
    /// Включает повторные попытки выполнения и логирование операций
    /// </summary>
    /// <param name="userId">Идентификатор пользователя</param>
    /// <param name="organizationId">Идентификатор организации для удаления</param>
    /// <param name="cancellationToken">Токен для отмены операции</param>
    /// <returns>Результат операции удаления из организации</returns>
    /// <exception cref="AuthClientException">Возникает при ошибках gRPC или других сбоях</exception>
    public async Task<OperationResult> RemoveUserFromOrganizationAsync(string userId, string organizationId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Удаление пользователя {UserId} из организации {OrganizationId}", userId, organizationId);

            var request = new RemoveUserFromOrganizationRequest
            {
                UserId = userId,
                OrganizationId = organizationId
            };

            // Выполнение запроса с повторными попытками
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.RemoveUserFromOrganizationAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Удаление пользователя из организации не удалось: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Пользователь успешно удален из организации");
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при удалении пользователя из организации");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при удалении пользователя из организации");
            throw new AuthClientException("Ошибка удаления пользователя из организации", ex);
        }
    }

    /// <summary>
    /// Получает список организаций пользователя
    /// Включает повторные попытки выполнения и логирование операций
    /// </summary>
    /// <param name="userId">Идентификатор пользователя</param>
    /// <param name="cancellationToken">Токен для отмены операции</param>
    /// <returns>Список организаций пользователя с подробной информацией</returns>
    /// <exception cref="AuthClientException">Возникает при ошибках gRPC или других сбоях</exception>
    public async Task<OrganizationsListResult> GetUserOrganizationsAsync(string userId, CancellationToken cancellationToken = default)
    {
        // This method keeps the same error contract as the other operations. Transport errors are
        // mapped or wrapped, and server refusals return Success false.
        try
        {
            _logger.LogInformation("Получение организаций пользователя: {UserId}", userId);

            var request = new GetUserOrganizationsRequest
            {
                UserId = userId
            };

            // Выполнение запроса с повторными попытками
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetUserOrganizationsAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // A server-side refusal is returned as a failed result, not thrown. Callers must check
            // Success, and Organizations keeps the default value of the result type.
            if (!response.Success)
            {
                _logger.LogWarning("Получение организаций пользователя не удалось: {Message}", response.Message);
                return new OrganizationsListResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // An empty ParentOrganizationId from the wire is turned back into null, because
            // protobuf cannot send null. Callers can therefore test for null to find a top-level
            // organization.
            var organizations = response.Organizations.Select(o => new OrganizationInfo
            {
                Id = o.Id,
                Code = o.Code,
                Name = o.Name,
                Description = o.Description,
                ParentOrganizationId = string.IsNullOrEmpty(o.ParentOrganizationId) ? null : o.ParentOrganizationId,
                IsActive = o.IsActive,
                CreateDate = o.CreateDate.ToDateTime()
            }).ToList();

            _logger.LogInformation("Получено {Count} организаций для пользователя {UserId}", organizations.Count, userId);

            return new OrganizationsListResult
            {
                Success = true,
                Message = response.Message,
                Organizations = organizations,
                TotalCount = organizations.Count
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении организаций пользователя");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении организаций пользователя");
            throw new AuthClientException("Ошибка получения организаций пользователя", ex);
        }
    }

    /// <summary>
    /// Устанавливает основную организацию пользователя
    /// Включает повторные попытки выполнения и логирование операций
    /// </summary>
    /// <param name="userId">Идентификатор пользователя</param>
    /// <param name="organizationId">Идентификатор организации для установки как основной</param>
    /// <param name="cancellationToken">Токен для отмены операции</param>
    /// <returns>Результат операции установки основной организации</returns>
    /// <exception cref="AuthClientException">Возникает при ошибках gRPC или других сбоях</exception>
    public async Task<OperationResult> SetUserPrimaryOrganizationAsync(string userId, string organizationId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Установка основной организации {OrganizationId} для пользователя {UserId}", organizationId, userId);

            var request = new SetUserPrimaryOrganizationRequest
            {
                UserId = userId,
                OrganizationId = organizationId
            };

            // Выполнение запроса с повторными попытками
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.SetUserPrimaryOrganizationAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Установка основной организации не удалась: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Основная организация успешно установлена");
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при установке основной организации");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при установке основной организации");
            throw new AuthClientException("Ошибка установки основной организации", ex);
        }
    }

    /// <summary>
    /// Получает подробные доступы пользователя к сервисам
    /// Включает информацию о ролях и разрешениях пользователя в каждом сервисе
    /// </summary>
    /// <param name="userId">Идентификатор пользователя</param>
    /// <param name="serviceId">Идентификатор сервиса для фильтрации (опционально)</param>
    /// <param name="organizationId">Идентификатор организации для фильтрации (опционально)</param>
    /// <param name="cancellationToken">Токен для отмены операции</param>
    /// <returns>Список подробной информации о доступах пользователя к сервисам</returns>
    /// <exception cref="AuthClientException">Возникает при ошибках gRPC или других сбоях</exception>
    public async Task<UserServiceAccessDetailResult> GetUserServiceAccessAsync(
        string userId,
        string? serviceId = null,
        string? organizationId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Получение доступов пользователя {UserId} к сервисам: serviceId={ServiceId}, orgId={OrgId}",
                userId, serviceId, organizationId);

            // Protobuf string fields cannot hold null, so a missing filter is sent as an empty
            // string. That empty value is what the server sees in place of "no filter".
            var request = new GetUserServiceAccessRequest
            {
                UserId = userId,
                ServiceId = serviceId ?? string.Empty,
                OrganizationId = organizationId ?? string.Empty
            };

            // Выполнение запроса с повторными попытками
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetUserServiceAccessAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                shouldRetry: ShouldRetryGrpcError,
                cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // As with the organization list, a refusal comes back with Success false and no
            // ServiceAccess, and no exception is thrown.
            if (!response.Success)
            {
                _logger.LogWarning("Получение доступов пользователя не удалось: {Message}", response.Message);
                return new UserServiceAccessDetailResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            var serviceAccess = response.ServiceAccess.Select(sa => new UserServiceAccess
            {
                ServiceId = sa.ServiceId,
                ServiceName = sa.ServiceName,
                ServiceCode = sa.ServiceCode,
                OrganizationId = sa.OrganizationId,
                OrganizationName = sa.OrganizationName,
                Roles = sa.Roles.Select(r => r.Name).ToList(),
                Permissions = sa.Permissions.ToList(),
                IsPrimaryOrganization = sa.IsPrimaryOrganization
            }).ToList();

            _logger.LogInformation("Получено {Count} доступов к сервисам для пользователя {UserId}", serviceAccess.Count, userId);

            return new UserServiceAccessDetailResult
            {
                Success = true,
                Message = response.Message,
                ServiceAccess = serviceAccess
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении доступов пользователя к сервисам");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении доступов пользователя к сервисам");
            throw new AuthClientException("Ошибка получения доступов пользователя к сервисам", ex);
        }
    }

    /// <summary>
    /// Определяет, следует ли повторять попытку при gRPC ошибке
    /// </summary>
    /// <param name="exception">Исключение для проверки</param>
    /// <returns>true, если следует повторить попытку; иначе false</returns>
    private bool ShouldRetryGrpcError(Exception exception)
    {
        if (exception is RpcException rpcEx)
        {
            // These statuses are treated as transient and retried. All others, such as NotFound,
            // InvalidArgument, PermissionDenied and Unauthenticated, fail at once, because
            // repeating the same request cannot change the answer. Cancelled is not listed, so a
            // cancelled call is not retried.
            return rpcEx.StatusCode switch
            {
                StatusCode.DeadlineExceeded => true,
                StatusCode.ResourceExhausted => true,
                StatusCode.Aborted => true,
                StatusCode.Internal => true,
                StatusCode.Unavailable => true,
                _ => false
            };
        }

        // Non-gRPC exceptions are left to the shared helper's transient check, so the same retry
        // policy applies whether or not the failure came from the gRPC layer.
        return RetryHelper.IsTransientError(exception);
    }

    /// <summary>
    /// Преобразует RpcException в соответствующий AuthClientException
    /// </summary>
    /// <param name="ex">gRPC исключение для преобразования</param>
    /// <returns>Соответствующее исключение AuthClient</returns>
    private Exception MapRpcException(RpcException ex)
    {
        // Only these statuses get a specific type. Everything else, including Internal,
        // ResourceExhausted and Aborted once retries run out, becomes a generic
        // ServerCommunicationException carrying the server detail text. NotFound and AlreadyExists
        // use fixed messages worded for membership, even when they come from the list or access
        // calls.
        return ex.StatusCode switch
        {
            StatusCode.PermissionDenied => AuthorizationException.InsufficientPermissions(),
            StatusCode.NotFound => new AuthClientException("Пользователь или организация не найдены"),
            StatusCode.AlreadyExists => new AuthClientException("Пользователь уже в организации"),
            StatusCode.InvalidArgument => new AuthClientException($"Некорректные параметры: {ex.Status.Detail}"),
            StatusCode.Unavailable => ServerCommunicationException.ServerUnavailable(ex),
            StatusCode.DeadlineExceeded => ServerCommunicationException.Timeout(_options.OperationTimeout),
            StatusCode.Unauthenticated => new AuthenticationException("Требуется аутентификация"),
            _ => new ServerCommunicationException($"Ошибка сервера: {ex.Status.Detail}", ex)
        };
    }
}
