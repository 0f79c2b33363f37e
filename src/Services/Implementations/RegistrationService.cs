/*
 * Sends registration-request operations to the auth server over gRPC and turns the replies into
 * client result models. Each public method builds a protobuf request from its arguments, and some
 * attach a bearer token read from token storage. The request goes through RetryHelper, with each
 * attempt given a deadline taken from the options, and the reply fields are copied into a result
 * object. Submit, list, approve and reject attach the token; status, cancel and the two email
 * calls are sent without one. Every failure is logged and leaves as AuthClientException, either
 * through a status-code mapping for gRPC errors or wrapped with a per-operation message.
 */
using AutoMapper;
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Extensions;
using AuthClient.Helpers;
using AuthClient.Models.Registration;
using AuthClient.Services.Interfaces;
using AuthClient.TokenManagement;
using AuthClient.Models.Responses;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using AuthServer.Contracts;
using Grpc.Core;

// Alias, чтобы однозначно указать, какой RegistrationInfo мы используем
using ModelsRegistrationInfo = AuthClient.Models.Registration.RegistrationInfo;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Реализация сервиса управления заявками на регистрацию
/// </summary>
public class RegistrationService : IRegistrationService
{
    /// <summary>
    /// Generated gRPC client through which every remote call in this class is made; methods share
    /// it and keep no per-call state on the instance.
    /// </summary>
    private readonly AuthServer.Contracts.RegistrationService.RegistrationServiceClient _grpcClient;
    /// <summary>
    /// Read anew on each authenticated call by GetAuthHeadersAsync, so the token is not cached in
    /// this class between calls.
    /// </summary>
    private readonly ITokenStorage _tokenStorage;
    /// <summary>
    /// Supplies OperationTimeout, used to compute each attempt's deadline, and the Retry settings
    /// handed to RetryHelper by every method.
    /// </summary>
    private readonly AuthClientOptions _options;
    private readonly ILogger<RegistrationService> _logger;
    private readonly IMapper _mapper;

    public RegistrationService(
        AuthServer.Contracts.RegistrationService.RegistrationServiceClient grpcClient,
        ITokenStorage tokenStorage,
        IOptions<AuthClientOptions> options,
        ILogger<RegistrationService> logger,
        IMapper mapper)
    {
        // Each dependency is checked eagerly, so a missing one fails at construction instead of on
        // the first call.
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        _tokenStorage = tokenStorage ?? throw new ArgumentNullException(nameof(tokenStorage));
        // options?.Value makes a null wrapper and a null Value both throw, so later code uses
        // _options without checks; the same object is kept for the life of the service.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    /// <summary>
    /// Получает gRPC метаданные с токеном авторизации
    /// </summary>
    private async Task<Metadata> GetAuthHeadersAsync(CancellationToken cancellationToken)
    {
        // Empty metadata is a valid result. With no stored tokens or an empty access token, the
        // call is still sent without an Authorization entry, and the server's answer decides the
        // outcome.
        var headers = new Metadata();
        var tokens = await _tokenStorage.GetTokensAsync(cancellationToken);
        // tokens?. covers storage returning null; a null tokens object, a null access token and an
        // empty one all skip the header.
        if (!string.IsNullOrEmpty(tokens?.AccessToken))
        {
            headers.Add("Authorization", $"Bearer {tokens.AccessToken}");
        }
        return headers;
    }

    /// <summary>
    /// Проверяет, нужно ли повторить попытку при gRPC ошибке
    /// </summary>
    private static bool ShouldRetryGrpcError(RpcException? ex)
    {
        // Only Unavailable, DeadlineExceeded and ResourceExhausted count as retryable. Callers
        // pass ex as RpcException, so any other exception type arrives as null and returns false,
        // which means it is never retried by this predicate. Example: NotFound returns false and
        // surfaces after the first attempt.
        return ex != null &&
               (ex.StatusCode == global::Grpc.Core.StatusCode.Unavailable ||
               ex.StatusCode == global::Grpc.Core.StatusCode.DeadlineExceeded ||
               ex.StatusCode == global::Grpc.Core.StatusCode.ResourceExhausted);
    }

    /// <summary>
    /// Преобразует gRPC StatusCode в AuthClientException
    /// </summary>
    private static AuthClientException MapRpcException(RpcException ex)
    {
        // Only the InvalidArgument and fallback branches include the server's Status.Detail; the
        // others use fixed text. Every branch keeps the RpcException as inner exception, so
        // callers can still read the status code. Example: a Cancelled status falls to the default
        // branch and yields the generic message with its detail.
        return ex.StatusCode switch
        {
            global::Grpc.Core.StatusCode.Unauthenticated => new AuthClientException("Требуется аутентификация", ex),
            global::Grpc.Core.StatusCode.PermissionDenied => new AuthClientException("Недостаточно прав", ex),
            global::Grpc.Core.StatusCode.NotFound => new AuthClientException("Ресурс не найден", ex),
            global::Grpc.Core.StatusCode.AlreadyExists => new AuthClientException("Ресурс уже существует", ex),
            global::Grpc.Core.StatusCode.InvalidArgument => new AuthClientException($"Некорректные данные: {ex.Status.Detail}", ex),
            _ => new AuthClientException($"gRPC ошибка: {ex.Status.Detail}", ex)
        };
    }

    /// <inheritdoc />
    public async Task<AuthClient.Models.Responses.RegistrationResult> SubmitRegistrationAsync(RegistrationRequest request, string serviceId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Logged first, so the entry appears even when reading tokens or the call itself
            // fails.
            _logger.LogInformation("Создание заявки на регистрацию для TelegramId: {TelegramId}", request.TelegramId);

            // Headers are read once before the retry loop, so every attempt reuses the same
            // metadata and token.
            var headers = await GetAuthHeadersAsync(cancellationToken);
            
            // Generated protobuf string setters reject null, so optional text fields are coalesced
            // to empty strings; a missing TelegramId is sent as 0.
            var grpcRequest = new AuthServer.Contracts.SubmitRegistrationRequest
            {
                ServiceId = serviceId,
                TelegramId = request.TelegramId ?? 0,
                FirstName = request.FirstName,
                LastName = request.LastName,
                Username = request.Username ?? string.Empty,
                Email = request.Email ?? string.Empty,
                Password = request.Password ?? string.Empty,
                PhoneNumber = request.PhoneNumber ?? string.Empty,
                LanguageCode = request.LanguageCode ?? string.Empty,
                IsPremium = request.IsPremium,
                UserMessage = request.UserMessage ?? string.Empty,
                RegistrationSource = request.Source.ToProtoEnum()
            };

            // Unlike every other operation here, submission passes
            // RetryHelper.ShouldRetryNonIdempotentGrpcError as its retry predicate instead of
            // ShouldRetryGrpcError. The deadline is computed inside the lambda, so each attempt
            // gets a full OperationTimeout from its own start: with a 30 s timeout a second
            // attempt has its own 30 s, not what remained of the first.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.SubmitAsync(grpcRequest, headers, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken),
                _options.Retry,
                RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken).ConfigureAwait(false);

            // The reply is reduced to its success flag, message and request id.
            return new AuthClient.Models.Responses.RegistrationResult
            {
                Success = response.Success,
                Message = response.Message,
                RequestId = response.RequestId
            };
        }
        catch (RpcException ex)
        {
            // The RpcException is logged with its full details before MapRpcException replaces it,
            // keeping it as the inner exception.
            _logger.LogError(ex, "gRPC ошибка при создании заявки");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            // Anything that is not an RpcException, for example a failure in token storage, is
            // wrapped with an operation-specific message; RpcException is handled by the catch
            // above and never reaches here.
            _logger.LogError(ex, "Ошибка при создании заявки");
            throw new AuthClientException("Ошибка создания заявки", ex);
        }
    }

    /// <inheritdoc />
    public async Task<AuthClient.Models.Responses.RegistrationStatusResult> GetRegistrationStatusAsync(long telegramId, string serviceId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение статуса заявки для TelegramId: {TelegramId}", telegramId);

            // Статус доступен без авторизации
            var grpcRequest = new GetRegistrationStatusRequest
            {
                ServiceId = serviceId,
                TelegramId = telegramId
            };

            // No metadata argument, so the status query is sent without Authorization. Only
            // RpcException failures with a transient status are retried.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetStatusAsync(grpcRequest, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken),
                _options.Retry,
                ex => ShouldRetryGrpcError(ex as RpcException),
                cancellationToken).ConfigureAwait(false);

            // Stays null when the reply has no request message, because an unset protobuf message
            // field reads as null; callers then get Request == null rather than an empty record.
            ModelsRegistrationInfo? request = null;
            if (response.Request != null)
            {
                // Server names differ from client names: ProcessingComment becomes AdminComment,
                // ProcessedByUserId becomes ReviewedByUserId and ProcessedDate becomes
                // ReviewedDate. CreateDate goes through ToDateTime, while ProcessedDate uses
                // ToNullableDateTime. The same mapping is repeated in
                // ListRegistrationRequestsAsync, and the two must be kept in step.
                request = new ModelsRegistrationInfo
                {
                    Id = response.Request.Id,
                    TelegramId = response.Request.TelegramId,
                    FirstName = response.Request.FirstName,
                    LastName = response.Request.LastName,
                    Username = response.Request.Username,
                    PhoneNumber = response.Request.PhoneNumber,
                    Status = response.Request.Status.ToClientEnum(),
                    CreateDate = TypeConversionExtensions.ToDateTime(response.Request.CreateDate),
                    AdminComment = response.Request.ProcessingComment,
                    UserMessage = string.Empty, // UserMessage отсутствует в RegistrationRequestDto
                    ReviewedByUserId = response.Request.ProcessedByUserId,
                    ReviewedByUsername = string.Empty, // ProcessedByUsername отсутствует в RegistrationRequestDto
                    ReviewedDate = response.Request.ProcessedDate.ToNullableDateTime(),
                    CreatedUserId = response.Request.CreatedUserId
                };
            }

            // Success and Message are copied from the reply whether or not Request was filled.
            return new AuthClient.Models.Responses.RegistrationStatusResult
            {
                Success = response.Success,
                Message = response.Message,
                Request = request
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении статуса заявки");
            // Same mapping as the other operations: status code picks the message, and the
            // RpcException is kept inside.
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при получении статуса заявки");
            throw new AuthClientException("Ошибка получения статуса заявки", ex);
        }
    }

    /// <inheritdoc />
    public async Task<AuthClient.Models.Responses.OperationResult> CancelRegistrationAsync(long telegramId, string serviceId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Отмена заявки для TelegramId: {TelegramId}", telegramId);

            // Отмена заявки не требует авторизации (пользователь отменяет свою заявку)
            var grpcRequest = new AuthServer.Contracts.CancelRegistrationRequest
            {
                ServiceId = serviceId,
                TelegramId = telegramId
            };

            // Cancellation carries only the service id and Telegram id and no token. It is retried
            // on the same transient statuses as the read calls.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.CancelAsync(grpcRequest, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken),
                _options.Retry,
                ex => ShouldRetryGrpcError(ex as RpcException),
                cancellationToken).ConfigureAwait(false);

            // Only the success flag and message are returned; the caller checks Success for the
            // outcome.
            return new AuthClient.Models.Responses.OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при отмене заявки");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при отмене заявки");
            throw new AuthClientException("Ошибка отмены заявки", ex);
        }
    }

    /// <inheritdoc />
    public async Task<AuthClient.Models.Responses.RegistrationListResult> ListRegistrationRequestsAsync(string serviceId, AuthClient.Models.Registration.RegistrationStatus? status = null, int page = 1, int pageSize = 50, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение списка заявок на регистрацию");

            // Listing attaches the caller's token, read once and reused across retries.
            var headers = await GetAuthHeadersAsync(cancellationToken);

            // The filter is converted by integer value, so the client and contract
            // RegistrationStatus enums must keep matching numbers. With no status, 0 is assigned
            // first and then cleared below, so the field is absent rather than explicitly 0.
            var grpcRequest = new AuthServer.Contracts.ListRegistrationRequestsRequest
            {
                ServiceId = serviceId,
                Status = (AuthServer.Contracts.RegistrationStatus)(status.HasValue ? (int)status.Value : 0),
                Page = page,
                PageSize = pageSize
            };
            // No status given: the filter is left unset, so every status is listed.
            if (!status.HasValue) grpcRequest.ClearStatus();

            // page and pageSize are sent unchanged, with no range check here: page 0 reaches the
            // server as 0.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.ListAsync(grpcRequest, headers, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken),
                _options.Retry,
                ex => ShouldRetryGrpcError(ex as RpcException),
                cancellationToken).ConfigureAwait(false);

            // ToList runs the projection at once, so the result holds a fixed list. An empty reply
            // gives an empty list, not null.
            var requests = response.Requests.Select(r => new ModelsRegistrationInfo
            {
                Id = r.Id,
                TelegramId = r.TelegramId,
                FirstName = r.FirstName,
                LastName = r.LastName,
                Username = r.Username,
                PhoneNumber = r.PhoneNumber,
                Status = r.Status.ToClientEnum(),
                CreateDate = TypeConversionExtensions.ToDateTime(r.CreateDate),
                AdminComment = r.ProcessingComment,
                UserMessage = string.Empty, // UserMessage отсутствует в RegistrationRequestDto
                ReviewedByUserId = r.ProcessedByUserId,
                ReviewedByUsername = string.Empty, // ReviewedByUsername отсутствует в RegistrationRequestDto
                ReviewedDate = r.ProcessedDate.ToNullableDateTime(),
                CreatedUserId = r.CreatedUserId
            }).ToList();

            // Page and PageSize come from the reply, not the arguments, and TotalCount is the
            // server's figure, not requests.Count; with pageSize 50 and 120 matching requests, the
            // list holds at most 50 while TotalCount is 120.
            return new AuthClient.Models.Responses.RegistrationListResult
            {
                Success = response.Success,
                Message = response.Message,
                Requests = requests,
                TotalCount = response.TotalCount,
                Page = response.Page,
                PageSize = response.PageSize
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении списка заявок");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при получении списка заявок");
            throw new AuthClientException("Ошибка получения списка заявок", ex);
        }
    }

    /// <inheritdoc />
    public async Task<AuthClient.Models.Responses.ApproveRegistrationResult> ApproveRegistrationAsync(AuthClient.Models.Registration.ApproveRegistrationRequest request, string serviceId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Одобрение заявки {RequestId}", request.RequestId);

            // Approval is an authenticated call; the token is read before the request is built and
            // reused on retries.
            var headers = await GetAuthHeadersAsync(cancellationToken);

            // Optional override fields are coalesced to empty strings because protobuf setters
            // reject null; RequestId is passed as given.
            var grpcRequest = new AuthServer.Contracts.ApproveRegistrationRequest
            {
                ServiceId = serviceId,
                RequestId = request.RequestId,
                AdminComment = request.AdminComment ?? string.Empty,
                FirstName = request.FirstName ?? string.Empty,
                LastName = request.LastName ?? string.Empty,
                PhoneNumber = request.PhoneNumber ?? string.Empty,
                Email = request.Email ?? string.Empty,
                Username = request.Username ?? string.Empty
            };

            // Retried with the general transient predicate, unlike submission, which uses its own
            // predicate.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.ApproveAsync(grpcRequest, headers, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken),
                _options.Retry,
                ex => ShouldRetryGrpcError(ex as RpcException),
                cancellationToken).ConfigureAwait(false);

            // CreatedUserId is copied from the reply along with the success flag and message.
            return new AuthClient.Models.Responses.ApproveRegistrationResult
            {
                Success = response.Success,
                Message = response.Message,
                CreatedUserId = response.CreatedUserId
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при одобрении заявки");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при одобрении заявки");
            throw new AuthClientException("Ошибка одобрения заявки", ex);
        }
    }

    /// <inheritdoc />
    public async Task<AuthClient.Models.Responses.OperationResult> RejectRegistrationAsync(string requestId, string adminComment, string serviceId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Отклонение заявки {RequestId}", requestId);

            // Rejection is authenticated like approval, with the token read once for all attempts.
            var headers = await GetAuthHeadersAsync(cancellationToken);

            // A null adminComment is sent as an empty string; requestId and serviceId are passed
            // unchanged.
            var grpcRequest = new AuthServer.Contracts.RejectRegistrationRequest
            {
                ServiceId = serviceId,
                RequestId = requestId,
                AdminComment = adminComment ?? string.Empty
            };

            // Retries follow ShouldRetryGrpcError: only transient gRPC statuses lead to another
            // attempt.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.RejectAsync(grpcRequest, headers, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken),
                _options.Retry,
                ex => ShouldRetryGrpcError(ex as RpcException),
                cancellationToken).ConfigureAwait(false);

            return new AuthClient.Models.Responses.OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при отклонении заявки");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при отклонении заявки");
            throw new AuthClientException("Ошибка отклонения заявки", ex);
        }
    }

    /// <inheritdoc />
    public async Task<AuthClient.Models.Responses.OperationResult> VerifyEmailAsync(string email, string token, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Верификация email: {Email}", email);

            // Верификация email не требует авторизации (токен передается в запросе)
            var grpcRequest = new VerifyEmailRequest
            {
                Email = email,
                Token = token
            };

            // Email and token are sent exactly as given and without Authorization metadata; the
            // token travels inside the request body.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.VerifyEmailAsync(grpcRequest, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken),
                _options.Retry,
                ex => ShouldRetryGrpcError(ex as RpcException),
                cancellationToken).ConfigureAwait(false);

            // OperationResult.Success возвращается напрямую
            return new AuthClient.Models.Responses.OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            // A rejected or invalid verification that the server reports as InvalidArgument keeps
            // the server's detail text in the mapped message.
            _logger.LogError(ex, "gRPC ошибка при верификации email");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при верификации email");
            throw new AuthClientException("Ошибка верификации email", ex);
        }
    }

    /// <inheritdoc />
    public async Task<AuthClient.Models.Responses.OperationResult> ResendEmailVerificationAsync(string email, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Повторная отправка кода верификации для: {Email}", email);

            // Повторная отправка кода верификации не требует авторизации
            var grpcRequest = new ResendEmailVerificationRequest
            {
                Email = email
            };

            // Sent without Authorization metadata; only the email address is in the request.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.ResendEmailVerificationAsync(grpcRequest, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken),
                _options.Retry,
                ex => ShouldRetryGrpcError(ex as RpcException),
                cancellationToken).ConfigureAwait(false);

            // OperationResult.Success возвращается напрямую
            return new AuthClient.Models.Responses.OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при повторной отправке кода верификации");
            // Errors follow the same path as the other methods: the status code is mapped and the
            // RpcException is kept as inner exception.
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            // Non-gRPC failures are logged and wrapped in a message specific to resending the
            // code.
            _logger.LogError(ex, "Ошибка при повторной отправке кода верификации");
            throw new AuthClientException("Ошибка повторной отправки кода верификации", ex);
        }
    }
}
