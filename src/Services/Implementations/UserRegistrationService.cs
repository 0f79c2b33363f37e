/*
 * Wraps the remote user service's create, lookup, update, activate, deactivate and list calls, and
 * reports their outcomes as result objects rather than exceptions. Each public method follows one
 * path: check arguments locally, build a contract request, run the RPC through RetryHelper with a
 * per-attempt timeout linked to the caller's token, then map any returned user messages with
 * AutoMapper. The catch clauses sort failures: RpcException goes to HandleGrpcException,
 * OperationCanceledException becomes OPERATION_CANCELLED, and anything else becomes
 * UNEXPECTED_ERROR carrying the exception message. The only shared state is the four injected
 * dependencies, set in the constructor and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using AuthClient.Configuration;
using AuthClient.Helpers;
using AuthClient.Models.Requests;
using AuthClient.Models.Responses;
using AuthClient.Models.Auth;
using AuthClient.Services.Interfaces;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Holds no state beyond the four read-only fields; every call builds its own request and its own
/// cancellation source.
/// </summary>
public class UserRegistrationService : IUserRegistrationService
{
    /// <summary>
    /// Generated gRPC client; each public method sends one kind of RPC through it, possibly several
    /// times under retry.
    /// </summary>
    private readonly AuthServer.Contracts.UserService.UserServiceClient _userServiceClient;
    /// <summary>
    /// OperationTimeout bounds each single attempt, and Retry is handed to RetryHelper unchanged by
    /// every operation.
    /// </summary>
    private readonly AuthClientOptions _options;
    private readonly ILogger<UserRegistrationService> _logger;
    /// <summary>
    /// Converts contract user messages into AuthClient.Models.Auth.UserInfo; a missing map makes
    /// Map throw, which lands in the UNEXPECTED_ERROR branch.
    /// </summary>
    private readonly IMapper _mapper;

    /// <summary>
    /// Throws ArgumentNullException for any missing dependency, so a constructed instance never
    /// holds a null field.
    /// </summary>
    public UserRegistrationService(
        AuthServer.Contracts.UserService.UserServiceClient userServiceClient,
        IOptions<AuthClientOptions> options,
        ILogger<UserRegistrationService> logger,
        IMapper mapper)
    {
        _userServiceClient = userServiceClient ?? throw new ArgumentNullException(nameof(userServiceClient));
        // A null options wrapper and a null Value both throw with the same parameter name; Value
        // is read once here, so the instance keeps these settings for its lifetime.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    /// <summary>
    /// Checks username, email and password in that order and returns INVALID_USERNAME,
    /// INVALID_EMAIL or INVALID_PASSWORD for the first blank one without contacting the server.
    /// Only null, empty or whitespace strings are rejected here; no format checks happen in this
    /// method.
    /// </summary>
    public async Task<UserRegistrationResult> RegisterUserAsync(string username, string email, string password, CancellationToken cancellationToken = default)
    {
        try
        {
            // Runs before validation, so a blank or null username still produces this entry; the
            // password is not included.
            _logger.LogInformation("Начало регистрации пользователя с username: {Username}", username);

            // Валидация входных данных
            if (string.IsNullOrWhiteSpace(username))
            {
                _logger.LogWarning("Попытка регистрации с пустым username");
                return UserRegistrationResult.CreateError("Имя пользователя не может быть пустым", "INVALID_USERNAME");
            }

            if (string.IsNullOrWhiteSpace(email))
            {
                _logger.LogWarning("Попытка регистрации с пустым email");
                return UserRegistrationResult.CreateError("Email не может быть пустым", "INVALID_EMAIL");
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                _logger.LogWarning("Попытка регистрации с пустым паролем");
                return UserRegistrationResult.CreateError("Пароль не может быть пустым", "INVALID_PASSWORD");
            }

            // Built once outside the retry lambda, so every attempt sends the same request
            // instance.
            var request = new AuthServer.Contracts.CreateUserRequest
            {
                Username = username,
                Email = email,
                Password = password
            };

            // Unlike the other operations, which pass ShouldRetryGrpcError, registration passes
            // RetryHelper.ShouldRetryNonIdempotentGrpcError. The caller's token is given to the
            // helper as well as linked into each attempt.
            var createUserResponse = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    // A fresh linked source per attempt gives each try the full OperationTimeout,
                    // while cancelling the caller's token still cancels the running attempt
                    // through the link. With retries, the whole call can therefore wait longer
                    // than one OperationTimeout; the using disposes the source once the attempt
                    // ends.
                    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    timeoutCts.CancelAfter(_options.OperationTimeout);
                    // Passing the linked token instead of the caller's token is what makes the
                    // timeout apply to the RPC itself.
                    return await _userServiceClient.CreateUserAsync(request, cancellationToken: timeoutCts.Token);
                },
                _options.Retry,
                RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken);

            // Both checks are needed: a response with Success true but no User is treated as a
            // failure, reported with REGISTRATION_FAILED, and Map never receives null.
            if (createUserResponse.Success && createUserResponse.User != null)
            {
                var userInfo = _mapper.Map<AuthClient.Models.Auth.UserInfo>(createUserResponse.User);

                _logger.LogInformation("Пользователь успешно зарегистрирован. UserId: {UserId}", userInfo.Id);

                // The server's message is passed through unchanged on success.
                return UserRegistrationResult.CreateSuccess(userInfo, createUserResponse.Message);
            }
            else
            {
                _logger.LogWarning("Регистрация пользователя не удалась: {Message}", createUserResponse.Message);
                // Every unsuccessful response gets the single code REGISTRATION_FAILED; distinct
                // codes arise only when the server reports failure through an RpcException status.
                return UserRegistrationResult.CreateError(createUserResponse.Message, "REGISTRATION_FAILED");
            }
        }
        catch (RpcException ex)
        {
            // Any RpcException that escapes the retry helper lands here, whatever its status;
            // HandleGrpcException turns the status into message and code.
            _logger.LogError(ex, "gRPC ошибка при регистрации пользователя");
            return HandleGrpcException<UserRegistrationResult>(ex, "регистрации пользователя");
        }
        catch (OperationCanceledException)
        {
            // Reached when an OperationCanceledException escapes, from whichever source; a
            // cancellation reported as an RpcException is handled by the branch above instead.
            _logger.LogWarning("Регистрация пользователя отменена");
            return UserRegistrationResult.CreateError("Операция была отменена", "OPERATION_CANCELLED");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при регистрации пользователя");
            // The exception message goes in as the third argument, as error details, while the
            // user-facing message stays generic.
            return UserRegistrationResult.CreateError("Произошла неожиданная ошибка при регистрации", "UNEXPECTED_ERROR", ex.Message);
        }
    }

    /// <summary>
    /// Looks a user up by id through the GetUser RPC. It retries under ShouldRetryGrpcError, so
    /// besides Unavailable it also retries DeadlineExceeded, ResourceExhausted, Unknown and
    /// Internal.
    /// </summary>
    public async Task<UserInfoResult> GetUserAsync(string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение информации о пользователе. UserId: {UserId}", userId);

            // Валидация входных данных
            if (string.IsNullOrWhiteSpace(userId))
            {
                _logger.LogWarning("Попытка получить пользователя с пустым ID");
                return UserInfoResult.CreateError("ID пользователя не может быть пустым", "INVALID_USER_ID");
            }

            // Only UserId is set here; GetUserByUsernameAsync sends the same request type with
            // only Username set.
            var request = new AuthServer.Contracts.GetUserRequest
            {
                UserId = userId
            };

            var getUserResponse = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    timeoutCts.CancelAfter(_options.OperationTimeout);
                    return await _userServiceClient.GetUserAsync(request, cancellationToken: timeoutCts.Token);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken);

            if (getUserResponse.Success && getUserResponse.User != null)
            {
                var userInfo = _mapper.Map<AuthClient.Models.Auth.UserInfo>(getUserResponse.User);
                
                _logger.LogInformation("Информация о пользователе получена. UserId: {UserId}", userInfo.Id);

                return UserInfoResult.CreateSuccess(userInfo, getUserResponse.Message);
            }
            else
            {
                _logger.LogWarning("Не удалось получить информацию о пользователе: {Message}", getUserResponse.Message);
                // Any unsuccessful response, or a successful one without a User, is reported as
                // USER_NOT_FOUND, even when the server's message names another cause.
                return UserInfoResult.CreateError(getUserResponse.Message, "USER_NOT_FOUND");
            }
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении информации о пользователе");
            // The phrase is spliced into the status-based sentence: a NotFound status, for
            // example, yields the not-found message ending with this phrase, plus the code
            // NOTFOUND.
            return HandleGrpcException<UserInfoResult>(ex, "получения информации о пользователе");
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Получение информации о пользователе отменено");
            return UserInfoResult.CreateError("Операция была отменена", "OPERATION_CANCELLED");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении информации о пользователе");
            return UserInfoResult.CreateError("Произошла неожиданная ошибка при получении информации о пользователе", "UNEXPECTED_ERROR", ex.Message);
        }
    }

    /// <summary>
    /// Mirrors GetUserAsync step for step and differs only in the request field filled and in the
    /// log texts, so both lookups give the same error codes.
    /// </summary>
    public async Task<UserInfoResult> GetUserByUsernameAsync(string username, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение информации о пользователе по username: {Username}", username);

            // Валидация входных данных
            if (string.IsNullOrWhiteSpace(username))
            {
                _logger.LogWarning("Попытка получить пользователя с пустым username");
                return UserInfoResult.CreateError("Имя пользователя не может быть пустым", "INVALID_USERNAME");
            }

            var request = new AuthServer.Contracts.GetUserRequest
            {
                Username = username
            };

            var getUserResponse = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    timeoutCts.CancelAfter(_options.OperationTimeout);
                    return await _userServiceClient.GetUserAsync(request, cancellationToken: timeoutCts.Token);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken);

            if (getUserResponse.Success && getUserResponse.User != null)
            {
                var userInfo = _mapper.Map<AuthClient.Models.Auth.UserInfo>(getUserResponse.User);
                
                // Logs the requested username together with the id taken from the mapped result.
                _logger.LogInformation("Информация о пользователе получена. Username: {Username}, UserId: {UserId}", username, userInfo.Id);

                return UserInfoResult.CreateSuccess(userInfo, getUserResponse.Message);
            }
            else
            {
                _logger.LogWarning("Не удалось получить информацию о пользователе по username: {Message}", getUserResponse.Message);
                return UserInfoResult.CreateError(getUserResponse.Message, "USER_NOT_FOUND");
            }
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении информации о пользователе по username");
            // Passes the same operation phrase as GetUserAsync, so the two lookups give identical
            // gRPC error messages for the same status.
            return HandleGrpcException<UserInfoResult>(ex, "получения информации о пользователе");
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Получение информации о пользователе по username отменено");
            return UserInfoResult.CreateError("Операция была отменена", "OPERATION_CANCELLED");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении информации о пользователе по username");
            return UserInfoResult.CreateError("Произошла неожиданная ошибка при получении информации о пользователе", "UNEXPECTED_ERROR", ex.Message);
        }
    }

    /// <summary>
    /// Partial update: either field may be omitted, but at least one of username and email must be
    /// non-blank. It retries under ShouldRetryGrpcError like the read operations, so an update can
    /// be sent again when, for example, an Internal status comes back.
    /// </summary>
    public async Task<UserInfoResult> UpdateUserAsync(string userId, string? username = null, string? email = null, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Обновление информации о пользователе. UserId: {UserId}", userId);

            // Валидация входных данных
            if (string.IsNullOrWhiteSpace(userId))
            {
                _logger.LogWarning("Попытка обновить пользователя с пустым ID");
                return UserInfoResult.CreateError("ID пользователя не может быть пустым", "INVALID_USER_ID");
            }

            // Checked only after userId, so a blank id reports INVALID_USER_ID even when both
            // fields are blank as well.
            if (string.IsNullOrWhiteSpace(username) && string.IsNullOrWhiteSpace(email))
            {
                _logger.LogWarning("Попытка обновить пользователя без указания полей для обновления");
                return UserInfoResult.CreateError("Необходимо указать хотя бы одно поле для обновления", "NO_FIELDS_TO_UPDATE");
            }

            var request = new AuthServer.Contracts.UpdateUserRequest
            {
                UserId = userId,
                Username = username ?? string.Empty,
                Email = email ?? string.Empty
            };

            var updateUserResponse = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    timeoutCts.CancelAfter(_options.OperationTimeout);
                    return await _userServiceClient.UpdateUserAsync(request, cancellationToken: timeoutCts.Token);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken);

            // As with registration, Success without a User counts as a failure, here coded
            // UPDATE_FAILED.
            if (updateUserResponse.Success && updateUserResponse.User != null)
            {
                var userInfo = _mapper.Map<AuthClient.Models.Auth.UserInfo>(updateUserResponse.User);
                
                _logger.LogInformation("Информация о пользователе обновлена. UserId: {UserId}", userInfo.Id);

                return UserInfoResult.CreateSuccess(userInfo, updateUserResponse.Message);
            }
            else
            {
                _logger.LogWarning("Не удалось обновить информацию о пользователе: {Message}", updateUserResponse.Message);
                return UserInfoResult.CreateError(updateUserResponse.Message, "UPDATE_FAILED");
            }
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при обновлении информации о пользователе");
            return HandleGrpcException<UserInfoResult>(ex, "обновления информации о пользователе");
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Обновление информации о пользователе отменено");
            return UserInfoResult.CreateError("Операция была отменена", "OPERATION_CANCELLED");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при обновлении информации о пользователе");
            return UserInfoResult.CreateError("Произошла неожиданная ошибка при обновлении информации о пользователе", "UNEXPECTED_ERROR", ex.Message);
        }
    }

    /// <summary>
    /// Success depends only on the response's Success flag. No user is returned or mapped, so the
    /// log uses the requested userId.
    /// </summary>
    public async Task<OperationResult> ActivateUserAsync(string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Активация пользователя. UserId: {UserId}", userId);

            // Валидация входных данных
            if (string.IsNullOrWhiteSpace(userId))
            {
                _logger.LogWarning("Попытка активировать пользователя с пустым ID");
                return OperationResult.CreateError("ID пользователя не может быть пустым", "INVALID_USER_ID");
            }

            var request = new AuthServer.Contracts.ActivateUserRequest
            {
                UserId = userId
            };

            var activateUserResponse = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    timeoutCts.CancelAfter(_options.OperationTimeout);
                    return await _userServiceClient.ActivateUserAsync(request, cancellationToken: timeoutCts.Token);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken);

            if (activateUserResponse.Success)
            {
                _logger.LogInformation("Пользователь успешно активирован. UserId: {UserId}", userId);
                return OperationResult.CreateSuccess(activateUserResponse.Message);
            }
            else
            {
                _logger.LogWarning("Не удалось активировать пользователя: {Message}", activateUserResponse.Message);
                // Every unsuccessful response maps to ACTIVATION_FAILED and carries the server's
                // message.
                return OperationResult.CreateError(activateUserResponse.Message, "ACTIVATION_FAILED");
            }
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при активации пользователя");
            return HandleGrpcException<OperationResult>(ex, "активации пользователя");
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Активация пользователя отменена");
            return OperationResult.CreateError("Операция была отменена", "OPERATION_CANCELLED");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при активации пользователя");
            return OperationResult.CreateError("Произошла неожиданная ошибка при активации пользователя", "UNEXPECTED_ERROR", ex.Message);
        }
    }

    /// <summary>
    /// Same flow as ActivateUserAsync, using the DeactivateUser RPC and the DEACTIVATION_FAILED
    /// code, and retrying under ShouldRetryGrpcError.
    /// </summary>
    public async Task<OperationResult> DeactivateUserAsync(string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Деактивация пользователя. UserId: {UserId}", userId);

            // Валидация входных данных
            if (string.IsNullOrWhiteSpace(userId))
            {
                _logger.LogWarning("Попытка деактивировать пользователя с пустым ID");
                return OperationResult.CreateError("ID пользователя не может быть пустым", "INVALID_USER_ID");
            }

            var request = new AuthServer.Contracts.DeactivateUserRequest
            {
                UserId = userId
            };

            var deactivateUserResponse = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    timeoutCts.CancelAfter(_options.OperationTimeout);
                    return await _userServiceClient.DeactivateUserAsync(request, cancellationToken: timeoutCts.Token);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken);

            if (deactivateUserResponse.Success)
            {
                _logger.LogInformation("Пользователь успешно деактивирован. UserId: {UserId}", userId);
                return OperationResult.CreateSuccess(deactivateUserResponse.Message);
            }
            else
            {
                _logger.LogWarning("Не удалось деактивировать пользователя: {Message}", deactivateUserResponse.Message);
                return OperationResult.CreateError(deactivateUserResponse.Message, "DEACTIVATION_FAILED");
            }
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при деактивации пользователя");
            return HandleGrpcException<OperationResult>(ex, "деактивации пользователя");
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Деактивация пользователя отменена");
            return OperationResult.CreateError("Операция была отменена", "OPERATION_CANCELLED");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при деактивации пользователя");
            return OperationResult.CreateError("Произошла неожиданная ошибка при деактивации пользователя", "UNEXPECTED_ERROR", ex.Message);
        }
    }

    /// <summary>
    /// The only operation without local validation: page, pageSize and search go to the server as
    /// given, with defaults of 1, 50 and null. Page and PageSize in the result echo these
    /// arguments, not values from the response.
    /// </summary>
    public async Task<UserListResult> ListUsersAsync(int page = 1, int pageSize = 50, string? search = null, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение списка пользователей: page={Page}, pageSize={PageSize}, search={Search}", page, pageSize, search);

            // A null search becomes an empty string, so no filter and an explicit empty filter
            // send the same request.
            var request = new AuthServer.Contracts.ListUsersRequest
            {
                Page = page,
                PageSize = pageSize,
                Search = search ?? string.Empty
            };

            var listUsersResponse = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    timeoutCts.CancelAfter(_options.OperationTimeout);
                    return await _userServiceClient.ListUsersAsync(request, cancellationToken: timeoutCts.Token);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken);

            // Each user message is mapped separately; a mapping error on any item drops the whole
            // list and yields UNEXPECTED_ERROR. An empty Users collection gives an empty list.
            var users = new List<AuthClient.Models.Auth.UserInfo>();
            foreach (var userDto in listUsersResponse.Users)
            {
                users.Add(_mapper.Map<AuthClient.Models.Auth.UserInfo>(userDto));
            }

            _logger.LogInformation("Получено {Count} пользователей из {TotalCount}", users.Count, listUsersResponse.TotalCount);

            // Marked successful whenever the call returned without an exception; the response's
            // Success flag and message are not read here, and Message is fixed text. TotalCount is
            // cast to int for the result model.
            return new UserListResult
            {
                Success = true,
                Message = "Users retrieved successfully",
                Users = users,
                TotalCount = (int)listUsersResponse.TotalCount,
                Page = page,
                PageSize = pageSize
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении списка пользователей");
            return HandleGrpcException<UserListResult>(ex, "получении списка пользователей");
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Получение списка пользователей отменено");
            return UserListResult.CreateError("Операция была отменена", "OPERATION_CANCELLED");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении списка пользователей");
            return UserListResult.CreateError("Произошла неожиданная ошибка при получении списка пользователей", "UNEXPECTED_ERROR", ex.Message);
        }
    }

    /// <summary>
    /// Определяет, нужно ли повторять gRPC запрос при данной ошибке
    /// </summary>
    /// <param name="exception">Исключение для проверки</param>
    /// <returns>True, если нужно повторить</returns>
    private static bool ShouldRetryGrpcError(Exception exception)
    {
        // Example: NotFound, InvalidArgument, PermissionDenied and AlreadyExists fall to the
        // default arm and return false, so such a status is not retried.
        if (exception is RpcException rpcEx)
        {
            // Adding a status here makes every operation in this class but CreateUser retry it;
            // CreateUser retries only on Unavailable, so a create reaches the server once.
            return rpcEx.StatusCode switch
            {
                StatusCode.Unavailable => true,      // Сервис недоступен
                StatusCode.DeadlineExceeded => true, // Таймаут
                StatusCode.ResourceExhausted => true, // Ресурсы исчерпаны
                StatusCode.Unknown => true,          // Неизвестная ошибка
                StatusCode.Internal => true,         // Внутренняя ошибка сервера (может быть временной)
                _ => false
            };
        }

        // Exceptions other than RpcException are judged by RetryHelper.IsTransientError instead of
        // by status code.
        return RetryHelper.IsTransientError(exception);
    }

    /// <summary>
    /// Обработать gRPC исключение и преобразовать в BaseResult
    /// </summary>
    /// <typeparam name="TResult">Тип результата операции</typeparam>
    /// <param name="ex">Исключение gRPC</param>
    /// <param name="operation">Название операции</param>
    /// <returns>Результат операции с ошибкой</returns>
    private TResult HandleGrpcException<TResult>(RpcException ex, string operation) where TResult : BaseResult, new()
    {
        // Statuses without their own arm, such as ResourceExhausted, Cancelled or Unknown, get the
        // generic sentence; the operation phrase is inserted verbatim in every case.
        var message = ex.StatusCode switch
        {
            StatusCode.Unauthenticated => $"Ошибка аутентификации при {operation}",
            StatusCode.PermissionDenied => $"Недостаточно прав для {operation}",
            StatusCode.NotFound => $"Запрашиваемый ресурс не найден при {operation}",
            StatusCode.AlreadyExists => $"Ресурс уже существует при {operation}",
            StatusCode.InvalidArgument => $"Некорректные параметры запроса при {operation}",
            StatusCode.DeadlineExceeded => $"Превышено время ожидания при {operation}",
            StatusCode.Unavailable => $"Сервис временно недоступен при {operation}",
            StatusCode.Internal => $"Внутренняя ошибка сервера при {operation}",
            _ => $"Произошла ошибка при {operation}"
        };

        // The code is the enum name upper-cased with no separators: NotFound becomes NOTFOUND and
        // DeadlineExceeded becomes DEADLINEEXCEEDED, unlike hand-written codes such as
        // USER_NOT_FOUND.
        var errorCode = ex.StatusCode.ToString().ToUpperInvariant();

        // Создаем результат с ошибкой через рефлексию для универсальности
        var createErrorMethod = typeof(TResult).GetMethod("CreateError", new[] { typeof(string), typeof(string), typeof(string) });
        // GetMethod with a name and parameter types searches public static and instance members,
        // but not static members declared only on a base class, so TResult must declare
        // CreateError(string, string, string) itself. Invoke with a null target also needs it to
        // be static. An exception inside CreateError arrives wrapped in TargetInvocationException
        // and, since this runs inside a catch block, propagates out of the public method.
        if (createErrorMethod != null)
        {
            // ex.Status.Detail becomes the details argument. The fallback below relies on the
            // new() constraint and sets the same four values directly.
            return (TResult)createErrorMethod.Invoke(null, new object[] { message, errorCode, ex.Status.Detail })!;
        }

        // Fallback для случая, если метод не найден
        return new TResult
        {
            Success = false,
            Message = message,
            ErrorCode = errorCode,
            ErrorDetails = ex.Status.Detail
        };
    }
}
