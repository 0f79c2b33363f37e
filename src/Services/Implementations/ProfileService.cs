/*
 * Client-side profile operations are forwarded to a gRPC user service: fetching and updating a
 * profile, attaching a Telegram account and choosing the main one. Each public method follows the
 * same path: it logs, builds a request message, and sends it through
 * RetryHelper.ExecuteWithRetryAsync with a per-call deadline from OperationTimeout, the Retry
 * settings and ShouldRetryGrpcError as the retry filter. It then turns the response's Success and
 * Message into a result object. A Success of false from the server becomes a failed result rather
 * than an exception, while an RpcException is wrapped in ServerCommunicationException and any
 * other exception is logged and rethrown. The injected client, options, logger and mapper are
 * readonly after construction and shared by every call.
 */
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Helpers;
using AuthClient.Models.Profile;
using AuthClient.Models.Responses;
using AuthClient.Services.Interfaces;
using AuthServer.Contracts;
using AutoMapper;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Реализация сервиса для работы с профилями пользователей
/// </summary>
public class ProfileService : IProfileService
{
    /// <summary>
    /// Generated gRPC client stub; every remote call in this class goes through it.
    /// </summary>
    private readonly UserService.UserServiceClient _grpcClient;
    /// <summary>
    /// Supplies OperationTimeout, which is added to the current UTC time to form each call's
    /// deadline, and the Retry settings handed to RetryHelper.
    /// </summary>
    private readonly AuthClientOptions _options;
    private readonly ILogger<ProfileService> _logger;
    private readonly IMapper _mapper;

    /// <summary>
    /// Конструктор с внедрением зависимостей
    /// </summary>
    public ProfileService(
        UserService.UserServiceClient grpcClient,
        IOptions<AuthClientOptions> options,
        ILogger<ProfileService> logger,
        IMapper mapper)
    {
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        // Throws ArgumentNullException both when options is null and when its Value is null, so
        // later reads of _options never see null.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    /// <summary>
    /// Получает профиль пользователя
    /// </summary>
    public async Task<UserProfileResult> GetProfileAsync(
        string userId, 
        CancellationToken cancellationToken = default)
    {
        // The catch order matters: NotFound becomes a failed result, any other RpcException
        // becomes ServerCommunicationException, and everything else is logged and rethrown. An
        // exception thrown inside one catch is not caught by the later catch (Exception) of the
        // same try, so a wrapped exception is not logged a second time.
        try
        {
            // The deadline is computed inside the lambda, so it is evaluated each time the
            // delegate runs. If RetryHelper invokes it again, the new attempt gets a full
            // OperationTimeout from that moment. For example, a 5 s timeout gives each attempt its
            // own 5 s window instead of one shared window.
            _logger.LogInformation("Получение профиля пользователя: {UserId}", userId);

            // Отправляем запрос на gRPC-сервер
            var request = new GetUserProfileRequest { UserId = userId };

            // Используем helper для повторных попыток
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetUserProfileAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Проверяем успешность операции
            if (!response.Success)
            {
                // The server answered but reported failure; its Message reaches the caller
                // unchanged and no exception is raised.
                _logger.LogWarning(
                    "Не удалось получить профиль пользователя {UserId}: {Message}", 
                    userId, response.Message);
                    
                // The result's Profile stays null, so callers must check Success before reading
                // it.
                return CreateErrorResult(response.Message);
            }

            // Преобразуем DTO в объект модели
            var profile = _mapper.Map<UserProfile>(response.Profile);

            // The mapping above runs only on success, so a failed response never goes through
            // AutoMapper.
            _logger.LogInformation("Профиль пользователя {UserId} успешно получен", userId);

            return new UserProfileResult
            {
                Success = true,
                Message = "Профиль успешно получен",
                Profile = profile
            };
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.NotFound)
        {
            // ShouldRetryGrpcError does not list NotFound, so it is not treated as transient. The
            // caller gets a failed result with a fixed message instead of an exception.
            _logger.LogWarning("Профиль пользователя {UserId} не найден", userId);
            return CreateErrorResult("Профиль не найден");
        }
        catch (RpcException ex)
        {
            // Any other gRPC status, for example PermissionDenied, ends up here. It is wrapped
            // with the server's status detail, and the original is kept as InnerException.
            _logger.LogError(ex, "Ошибка gRPC при получении профиля пользователя {UserId}", userId);
            
            throw new ServerCommunicationException(
                $"Ошибка связи с сервером при получении профиля: {ex.Status.Detail}", ex);
        }
        catch (Exception ex)
        {
            // Covers non-gRPC failures such as mapping errors; throw; keeps the original stack
            // trace.
            _logger.LogError(ex, "Неожиданная ошибка при получении профиля пользователя {UserId}", userId);
            throw;
        }
    }

    /// <summary>
    /// Обновляет профиль пользователя
    /// </summary>
    public async Task<UserProfileResult> UpdateProfileAsync(
        string userId,
        PersonProfile profile, 
        CancellationToken cancellationToken = default)
    {
        // Unlike GetProfileAsync, there is no NotFound filter here, so a NotFound status is
        // wrapped in ServerCommunicationException like any other gRPC error.
        try
        {
            // The PersonProfile is mapped to the transport DTO before the request is built. A
            // mapping failure is therefore thrown before any network call and lands in the general
            // catch.
            _logger.LogInformation("Обновление профиля пользователя: {UserId}", userId);

            // Преобразуем модель в DTO для отправки
            var profileDto = _mapper.Map<PersonProfileDto>(profile);
            
            // Отправляем запрос на gRPC-сервер
            var request = new UpdateUserProfileRequest
            {
                UserId = userId,
                Profile = profileDto
            };

            // Используем helper для повторных попыток
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.UpdateUserProfileAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Проверяем успешность операции
            if (!response.Success)
            {
                _logger.LogWarning(
                    "Не удалось обновить профиль пользователя {UserId}: {Message}", 
                    userId, response.Message);
                    
                // Reuses CreateErrorResult, so a rejected update yields a null Profile.
                return CreateErrorResult(response.Message);
            }

            // Преобразуем DTO в объект модели
            var updatedProfile = _mapper.Map<UserProfile>(response.Profile);

            // The returned profile is the one the server sent back after the update, mapped
            // through AutoMapper, not the object the caller passed in.
            _logger.LogInformation("Профиль пользователя {UserId} успешно обновлен", userId);

            return new UserProfileResult
            {
                Success = true,
                Message = "Профиль успешно обновлен",
                Profile = updatedProfile
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "Ошибка gRPC при обновлении профиля пользователя {UserId}", userId);
            
            throw new ServerCommunicationException(
                $"Ошибка связи с сервером при обновлении профиля: {ex.Status.Detail}", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при обновлении профиля пользователя {UserId}", userId);
            throw;
        }
    }

    /// <summary>
    /// Добавляет Telegram аккаунт к пользователю
    /// </summary>
    public async Task<OperationResult> AddTelegramAccountAsync(
        string userId,
        TelegramAccount account, 
        CancellationToken cancellationToken = default)
    {
        // Null optional Telegram fields are replaced with string.Empty because generated protobuf
        // string properties reject null; TelegramUserId is copied as is. Every RpcException here,
        // NotFound included, becomes ServerCommunicationException.
        try
        {
            _logger.LogInformation(
                "Добавление Telegram аккаунта для пользователя {UserId}, TelegramId: {TelegramId}", 
                userId, account.TelegramUserId);

            // Отправляем запрос на gRPC-сервер
            var request = new AddTelegramAccountRequest
            {
                UserId = userId,
                TelegramUserId = account.TelegramUserId,
                Username = account.Username ?? string.Empty,
                FirstName = account.FirstName ?? string.Empty,
                LastName = account.LastName ?? string.Empty,
                LanguageCode = account.LanguageCode ?? string.Empty,
                PhoneNumber = account.PhoneNumber ?? string.Empty
            };

            // Используем helper для повторных попыток
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.AddTelegramAccountAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Проверяем успешность операции
            if (!response.Success)
            {
                // The failure is reported through OperationResult carrying the server's own
                // message, since no profile is involved.
                _logger.LogWarning(
                    "Не удалось добавить Telegram аккаунт для пользователя {UserId}: {Message}", 
                    userId, response.Message);
                    
                return new OperationResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            _logger.LogInformation("Telegram аккаунт успешно добавлен для пользователя {UserId}", userId);

            // The success message is fixed text and does not echo any data from the response.
            return new OperationResult
            {
                Success = true,
                Message = "Telegram аккаунт успешно добавлен"
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "Ошибка gRPC при добавлении Telegram аккаунта для пользователя {UserId}", userId);
            
            // The status detail from the server is embedded in the message, and the original
            // exception is preserved as InnerException.
            throw new ServerCommunicationException(
                $"Ошибка связи с сервером при добавлении Telegram аккаунта: {ex.Status.Detail}", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при добавлении Telegram аккаунта для пользователя {UserId}", userId);
            throw;
        }
    }

    /// <summary>
    /// Устанавливает основной Telegram аккаунт для пользователя
    /// </summary>
    public async Task<OperationResult> SetMainTelegramAccountAsync(
        string userId,
        string telegramAccountId, 
        CancellationToken cancellationToken = default)
    {
        // telegramAccountId is passed through unchanged; only the server decides whether it names
        // an existing account of this user.
        try
        {
            _logger.LogInformation(
                "Установка основного Telegram аккаунта для пользователя {UserId}: {AccountId}", 
                userId, telegramAccountId);

            // Отправляем запрос на gRPC-сервер
            var request = new SetMainTelegramAccountRequest
            {
                UserId = userId,
                TelegramAccountId = telegramAccountId
            };

            // Используем helper для повторных попыток
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.SetMainTelegramAccountAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Проверяем успешность операции
            if (!response.Success)
            {
                // A server-side rejection returns Success false with the server's message instead
                // of throwing.
                _logger.LogWarning(
                    "Не удалось установить основной Telegram аккаунт для пользователя {UserId}: {Message}", 
                    userId, response.Message);
                    
                return new OperationResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            _logger.LogInformation("Основной Telegram аккаунт успешно установлен для пользователя {UserId}", userId);

            return new OperationResult
            {
                Success = true,
                Message = "Основной Telegram аккаунт успешно установлен"
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "Ошибка gRPC при установке основного Telegram аккаунта для пользователя {UserId}", userId);
            
            // Same wrapping as the other methods, so callers handle one exception type for every
            // transport failure.
            throw new ServerCommunicationException(
                $"Ошибка связи с сервером при установке основного Telegram аккаунта: {ex.Status.Detail}", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при установке основного Telegram аккаунта для пользователя {UserId}", userId);
            throw;
        }
    }

    /// <summary>
    /// Создает результат ошибки для профиля
    /// </summary>
    private UserProfileResult CreateErrorResult(string message)
    {
        // Shared by the server-reported failure paths of both profile methods and by the NotFound
        // branch of GetProfileAsync. Profile is set to null explicitly.
        return new UserProfileResult
        {
            Success = false,
            Message = message,
            Profile = null
        };
    }

    #region Вспомогательные методы

    /// <summary>
    /// Определяет, нужно ли повторять запрос при определенной ошибке gRPC
    /// </summary>
    private bool ShouldRetryGrpcError(Exception ex)
    {
        // Only an RpcException can qualify for a retry; any other exception type, including
        // mapping or argument errors, returns false.
        if (ex is RpcException rpcEx)
        {
            // Three status codes count as transient. Unavailable, DeadlineExceeded and
            // ResourceExhausted return true. NotFound or InvalidArgument return false, so a
            // request the server rejected on its merits is not re-sent.
            return rpcEx.StatusCode == StatusCode.Unavailable || 
                   rpcEx.StatusCode == StatusCode.DeadlineExceeded || 
                   rpcEx.StatusCode == StatusCode.ResourceExhausted;
        }
        
        return false;
    }

    #endregion
} 
