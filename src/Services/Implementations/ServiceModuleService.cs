/*
 * Wraps the generated gRPC client for service modules and their links. Each operation builds a
 * request message and sends it through RetryHelper, with a new deadline for every attempt, then
 * maps the reply DTO to a client model with AutoMapper. A single-record reply that reports failure
 * comes back as a result object with Success false and the server's message. An RpcException is
 * logged and turned into a client exception by MapRpcException, and any other exception is wrapped
 * in AuthClientException. The two update methods read the current record first and resend its
 * stored values for fields the caller does not supply.
 */
using AutoMapper;
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Extensions;
using AuthClient.Helpers;
using AuthClient.Models.Requests;
using AuthClient.Models.Responses;
using AuthClient.Models.ServiceModule;
using AuthClient.Services.Interfaces;
using AuthServer.Contracts;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace AuthClient.Services.Implementations
{
    /// <summary>
    /// Сервис для работы с модулями сервиса и их связями
    /// </summary>
    public class ServiceModuleService : IServiceModuleService
    {
        /// <summary>
        /// The generated gRPC client that makes every remote call. Each public method wraps its
        /// call in RetryHelper with the same options; creates, deletes, links and unlinks retry
        /// only on Unavailable, the other calls through ShouldRetryGrpcError.
        /// </summary>
        private readonly AuthServer.Contracts.ServiceModuleService.ServiceModuleServiceClient _grpcClient;
        /// <summary>
        /// Supplies OperationTimeout and Retry. OperationTimeout is added to the current UTC time
        /// to form each attempt's deadline and is also reported when a call times out. Retry is the
        /// policy object passed to every RetryHelper call.
        /// </summary>
        private readonly AuthClientOptions _options;
        /// <summary>
        /// Each operation writes one information line when it starts. Single-record reads, creates
        /// and updates log a warning when the reply reports failure, and every exception is logged
        /// as an error before it leaves a method.
        /// </summary>
        private readonly ILogger<ServiceModuleService> _logger;
        /// <summary>
        /// Handles every DTO-to-model conversion, both directly and through the two private Map
        /// helpers at the end of the class.
        /// </summary>
        private readonly IMapper _mapper;

        /// <summary>
        /// The constructor only stores its dependencies. No remote call is made until a public
        /// method runs, and no field changes after construction.
        /// </summary>
        public ServiceModuleService(
            AuthServer.Contracts.ServiceModuleService.ServiceModuleServiceClient grpcClient,
            IOptions<AuthClientOptions> options,
            ILogger<ServiceModuleService> logger,
            IMapper mapper)
        {
            _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
            // The null-conditional means a null options wrapper and a wrapper whose Value is null
            // both end in ArgumentNullException naming options. Only the Value object is kept, not
            // the wrapper.
            _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        }

        #region CRUD операции с модулями

        /// <inheritdoc />
        public async Task<ServiceModuleResult> CreateServiceModuleAsync(
            string code,
            string name,
            string description,
            string serviceId,
            int defaultDisplayOrder = 0,
            CancellationToken cancellationToken = default)
        {
            // A C# catch block does not catch exceptions thrown from a sibling catch. So the
            // exception returned by MapRpcException reaches the caller as it is, and is not
            // wrapped again by the general catch below.
            try
            {
                _logger.LogInformation("Создание модуля: {Code}", code);

                // The create call takes only code, name, description, serviceId and order, so
                // every other text field is sent as an empty string. defaultDisplayOrder is sent
                // as LoadOrder, and a null description also becomes an empty string.
                var request = new CreateServiceModuleRequest
                {
                    Code = code,
                    Name = name,
                    Description = description ?? string.Empty,
                    ServiceId = serviceId,
                    Version = string.Empty,
                    Path = string.Empty,
                    Configuration = string.Empty,
                    LoadOrder = defaultDisplayOrder,
                    AdditionalInfo = string.Empty,
                    Url = string.Empty
                };

                // The deadline is computed inside the lambda, so each retry attempt gets a full
                // OperationTimeout of its own. Only Unavailable is retried, as the create may already
                // have reached the server.
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.CreateServiceModuleAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                    _options.Retry,
                    RetryHelper.ShouldRetryNonIdempotentGrpcError,
                    cancellationToken).ConfigureAwait(false);

                // A reply with Success true but no Module is still treated as a failure. So
                // whenever this method returns Success true, Module is set.
                if (!response.Success || response.Module == null)
                {
                    _logger.LogWarning("Создание модуля не удалось: {Message}", response.Message);
                    return new ServiceModuleResult
                    {
                        Success = false,
                        Message = response.Message
                    };
                }

                // Маппинг: DTO → ServiceModuleInfo
                var moduleInfo = _mapper.Map<ServiceModuleInfo>(response.Module);

                // The id logged here comes from the mapped reply, because the caller supplied only
                // a code and the id is known only after the server answers.
                _logger.LogInformation("Модуль успешно создан: {ModuleId}", moduleInfo.Id);

                // The server's Message is passed through on success as well as on failure.
                return new ServiceModuleResult
                {
                    Success = true,
                    Message = response.Message,
                    Module = moduleInfo
                };
            }
            catch (RpcException ex)
            {
                // The RpcException reaches this point only after RetryHelper has given up or has
                // decided the status code is not worth retrying.
                _logger.LogError(ex, "gRPC ошибка при создании модуля");
                // The exception to throw is chosen from the status code alone. For example,
                // AlreadyExists becomes an AuthClientException saying the module already exists.
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                // Any exception other than RpcException ends up here, for example one thrown by
                // the mapper. The original is kept as the inner exception of the new
                // AuthClientException.
                _logger.LogError(ex, "Неожиданная ошибка при создании модуля");
                throw new AuthClientException("Ошибка создания модуля", ex);
            }
        }

        /// <inheritdoc />
        public async Task<ServiceModuleResult> GetServiceModuleAsync(
            string moduleId,
            CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Получение модуля: {ModuleId}", moduleId);

                var request = new GetServiceModuleRequest
                {
                    ModuleId = moduleId
                };

                // Reads use ShouldRetryGrpcError, which retries on Unavailable, DeadlineExceeded,
                // Aborted, Internal and ResourceExhausted. Each attempt builds a fresh deadline
                // inside the lambda.
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.GetServiceModuleAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken).ConfigureAwait(false);

                // As with creation, a missing Module counts as failure even when Success is true.
                if (!response.Success || response.Module == null)
                {
                    _logger.LogWarning("Получение модуля не удалось: {Message}", response.Message);
                    return new ServiceModuleResult
                    {
                        Success = false,
                        Message = response.Message
                    };
                }

                // Маппинг: DTO → ServiceModuleInfo
                var moduleInfo = _mapper.Map<ServiceModuleInfo>(response.Module);

                return new ServiceModuleResult
                {
                    Success = true,
                    Message = response.Message,
                    Module = moduleInfo
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при получении модуля");
                // A NotFound status surfaces to the caller as an exception, not as a result with
                // Success false.
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при получении модуля");
                throw new AuthClientException("Ошибка получения модуля", ex);
            }
        }

        /// <inheritdoc />
        public async Task<ServiceModuleResult> UpdateServiceModuleAsync(
            string moduleId,
            string name,
            string description,
            int defaultDisplayOrder,
            CancellationToken cancellationToken = default)
        {
            // An update makes two remote calls, each with its own retries and deadline. If the
            // first call, the read, fails, the update call is never sent.
            try
            {
                _logger.LogInformation("Обновление модуля: {ModuleId}", moduleId);

                // Сначала получаем текущий модуль чтобы сохранить параметры
                var getRequest = new GetServiceModuleRequest
                {
                    ModuleId = moduleId
                };

                // The read is needed because the update request carries Version, Path,
                // Configuration, AdditionalInfo, Url and IsEnabled, and this method's parameters
                // do not cover any of them.
                var getResponse = await RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.GetServiceModuleAsync(
                        getRequest,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken).ConfigureAwait(false);

                // A failed read returns the read's own message. From the result object alone, a
                // caller cannot tell whether the read or the write failed.
                if (!getResponse.Success || getResponse.Module == null)
                {
                    _logger.LogWarning("Не удалось получить модуль перед обновлением: {Message}", getResponse.Message);
                    return new ServiceModuleResult
                    {
                        Success = false,
                        Message = getResponse.Message
                    };
                }
                
                // Name, Description and LoadOrder come from the arguments, and every other field
                // is copied from the module just read. For example, a module read with IsEnabled
                // false is sent back with IsEnabled false, whatever the caller expects.
                var request = new UpdateServiceModuleRequest
                {
                    ModuleId = moduleId,
                    Name = name,
                    Description = description ?? string.Empty,
                    Version = getResponse.Module.Version,
                    Path = getResponse.Module.Path,
                    Configuration = getResponse.Module.Configuration,
                    LoadOrder = defaultDisplayOrder,
                    AdditionalInfo = getResponse.Module.AdditionalInfo,
                    Url = getResponse.Module.Url,
                    IsEnabled = getResponse.Module.IsEnabled
                };

                // The write goes through ShouldRetryGrpcError, the broader rule, unlike create and
                // delete, which retry only under the non-idempotent rule.
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.UpdateServiceModuleAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken).ConfigureAwait(false);

                // The reply must carry the updated Module for the call to count as a success.
                // Without it, the method reports failure even though the server said Success.
                if (!response.Success || response.Module == null)
                {
                    _logger.LogWarning("Обновление модуля не удалось: {Message}", response.Message);
                    return new ServiceModuleResult
                    {
                        Success = false,
                        Message = response.Message
                    };
                }

                // Маппинг: DTO → ServiceModuleInfo
                var moduleInfo = _mapper.Map<ServiceModuleInfo>(response.Module);

                // Logs the requested moduleId, not the id returned in the reply.
                _logger.LogInformation("Модуль успешно обновлен: {ModuleId}", moduleId);

                return new ServiceModuleResult
                {
                    Success = true,
                    Message = response.Message,
                    Module = moduleInfo
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при обновлении модуля");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при обновлении модуля");
                throw new AuthClientException("Ошибка обновления модуля", ex);
            }
        }

        /// <inheritdoc />
        public async Task<OperationResult> DeleteServiceModuleAsync(
            string moduleId,
            CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Удаление модуля: {ModuleId}", moduleId);

                var request = new DeleteServiceModuleRequest
                {
                    ModuleId = moduleId
                };

                // Deletion uses the narrower non-idempotent retry rule, the same as creation.
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.DeleteServiceModuleAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                    _options.Retry,
                    RetryHelper.ShouldRetryNonIdempotentGrpcError,
                    cancellationToken).ConfigureAwait(false);

                // A single information-level line covers both outcomes, and Success picks the
                // template. A reported failure is therefore not logged as a warning here.
                _logger.LogInformation(
                    response.Success ? "Модуль успешно удален: {ModuleId}" : "Удаление модуля {ModuleId} не удалось: {Message}",
                    moduleId,
                    response.Message);

                // The server's Success and Message are returned as they are. A reported failure
                // does not throw; only transport or status errors raise exceptions.
                return new OperationResult
                {
                    Success = response.Success,
                    Message = response.Message
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при удалении модуля");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при удалении модуля");
                throw new AuthClientException("Ошибка удаления модуля", ex);
            }
        }

        /// <inheritdoc />
        public async Task<OperationResult> ActivateServiceModuleAsync(
            string moduleId,
            CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Активация модуля: {ModuleId}", moduleId);

                var request = new ActivateServiceModuleRequest
                {
                    ModuleId = moduleId
                };

                // Activation uses the broader rule, so an attempt that ended in DeadlineExceeded,
                // Aborted or Internal is sent again.
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.ActivateServiceModuleAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken).ConfigureAwait(false);

                // The template is chosen by Success, so both success and failure are logged at
                // information level.
                _logger.LogInformation(
                    response.Success ? "Модуль успешно активирован: {ModuleId}" : "Активация модуля {ModuleId} не удалась: {Message}",
                    moduleId,
                    response.Message);

                // There is no check on a module in the reply. Success and Message are all that
                // this result carries.
                return new OperationResult
                {
                    Success = response.Success,
                    Message = response.Message
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при активации модуля");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при активации модуля");
                throw new AuthClientException("Ошибка активации модуля", ex);
            }
        }

        /// <inheritdoc />
        public async Task<OperationResult> DeactivateServiceModuleAsync(
            string moduleId,
            CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Деактивация модуля: {ModuleId}", moduleId);

                var request = new DeactivateServiceModuleRequest
                {
                    ModuleId = moduleId
                };

                // Deactivation uses the same broader retry rule as activation.
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.DeactivateServiceModuleAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken).ConfigureAwait(false);

                _logger.LogInformation(
                    response.Success ? "Модуль успешно деактивирован: {ModuleId}" : "Деактивация модуля {ModuleId} не удалась: {Message}",
                    moduleId,
                    response.Message);

                // Like activation, a failure reported by the server comes back as Success false
                // rather than as an exception.
                return new OperationResult
                {
                    Success = response.Success,
                    Message = response.Message
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при деактивации модуля");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при деактивации модуля");
                throw new AuthClientException("Ошибка деактивации модуля", ex);
            }
        }

        /// <inheritdoc />
        public async Task<ServiceModulesListResult> ListServiceModulesAsync(
            int page = 1,
            int pageSize = 50,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // Only the page number is logged, not pageSize.
                _logger.LogInformation("Получение списка модулей: page={Page}", page);

                var request = new ListServiceModulesRequest
                {
                    Page = page,
                    PageSize = pageSize
                };

                // There is no Success check on this reply. Only an RpcException or another
                // exception turns the call into a failure.
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.ListServiceModulesAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken).ConfigureAwait(false);

                // Each DTO goes through MapToServiceModuleInfo. ToList builds the list once, so
                // the count that is logged and the list that is returned are the same collection.
                var modules = response.Modules.Select(MapToServiceModuleInfo).ToList();

                _logger.LogInformation("Получено {Count} модулей из {TotalCount}", modules.Count, response.TotalCount);

                // Success is always true here, and Message is a fixed English text. Page and
                // PageSize repeat the arguments, while TotalCount comes from the reply. For
                // example, a call with page 3 and pageSize 20 is reported as page 3, pageSize 20,
                // whatever number of items came back.
                return new ServiceModulesListResult
                {
                    Success = true,
                    Message = "Modules retrieved successfully",
                    Modules = modules,
                    TotalCount = response.TotalCount,
                    Page = page,
                    PageSize = pageSize
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при получении списка модулей");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при получении списка модулей");
                throw new AuthClientException("Ошибка получения списка модулей", ex);
            }
        }

        #endregion

        #region Методы для работы с модулями сервиса (ServiceModuleLink)

        /// <inheritdoc />
        public async Task<ServiceModulesListResult> GetServiceModulesByServiceAsync(
            string serviceId,
            bool activeOnly = true,
            CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Получение модулей сервиса: {ServiceId}", serviceId);

                // activeOnly defaults to true, so by default only the modules the server treats as
                // active are requested.
                var request = new GetServiceModulesByServiceRequest
                {
                    ServiceId = serviceId,
                    ActiveOnly = activeOnly
                };

                // This read is retried under the broad rule, like the other queries.
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.GetServiceModulesByServiceAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken).ConfigureAwait(false);

                // Uses the same mapping helper as ListServiceModulesAsync, so modules map the same
                // way whether listed in full or per service.
                var modules = response.Modules.Select(MapToServiceModuleInfo).ToList();

                _logger.LogInformation("Получено {Count} модулей для сервиса {ServiceId}", modules.Count, serviceId);

                // Page and PageSize are not set in this result, because this request carries no
                // paging. TotalCount is taken from the reply as it is.
                return new ServiceModulesListResult
                {
                    Success = true,
                    Message = "Modules retrieved successfully",
                    Modules = modules,
                    TotalCount = response.TotalCount
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при получении модулей сервиса");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при получении модулей сервиса");
                throw new AuthClientException("Ошибка получения модулей сервиса", ex);
            }
        }

        /// <inheritdoc />
        public async Task<ServiceModuleLinkResult> UpdateServiceModuleLinkAsync(
            string linkId,
            string? linkType = null,
            bool? isEnabled = null,
            string? customDescription = null,
            string? configuration = null,
            CancellationToken cancellationToken = default)
        {
            // Updating a link also takes two remote calls. The current link is read first, so that
            // omitted arguments keep their present values.
            try
            {
                // The first step reads the link and the second writes it back, each call with its
                // own deadline and retries.
                _logger.LogInformation("Обновление связи модуль-сервис: linkId={LinkId}", linkId);
                
                // Сначала получаем текущую связь
                var getRequest = new GetServiceModuleLinkRequest
                {
                    LinkId = linkId
                };

                // The read uses the broad retry rule. Its result supplies the values used for any
                // argument the caller left null.
                var getResponse = await RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.GetServiceModuleLinkAsync(
                        getRequest,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken).ConfigureAwait(false);

                // If the read fails, or the reply has no Link, the update is skipped and the
                // read's message is returned.
                if (!getResponse.Success || getResponse.Link == null)
                {
                    _logger.LogWarning("Не удалось получить связь перед обновлением: {Message}", getResponse.Message);
                    return new ServiceModuleLinkResult
                    {
                        Success = false,
                        Message = getResponse.Message
                    };
                }
                
                // A null argument falls back to the stored value. For example, passing only
                // isEnabled=false sends the link's current LinkType, Description and Parameters
                // together with IsEnabled=false.
                var request = new UpdateServiceModuleLinkRequest
                {
                    LinkId = linkId,
                    LinkType = linkType ?? getResponse.Link.LinkType,
                    Description = customDescription ?? getResponse.Link.Description,
                    Parameters = configuration ?? getResponse.Link.Parameters,
                    IsEnabled = isEnabled ?? getResponse.Link.IsEnabled
                };

                // Writing the link uses ShouldRetryGrpcError, the same as updating a module.
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.UpdateServiceModuleLinkAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken).ConfigureAwait(false);

                // A successful reply must include the updated Link. Without it, the result reports
                // failure.
                if (!response.Success || response.Link == null)
                {
                    _logger.LogWarning("Обновление связи не удалось: {Message}", response.Message);
                    return new ServiceModuleLinkResult
                    {
                        Success = false,
                        Message = response.Message
                    };
                }

                // Маппинг: DTO → ServiceModuleLink
                var linkInfo = _mapper.Map<ServiceModuleLink>(response.Link);

                _logger.LogInformation("Связь модуль-сервис успешно обновлена");

                // The returned Link is the server's version after the update, not the request that
                // was sent.
                return new ServiceModuleLinkResult
                {
                    Success = true,
                    Message = response.Message,
                    Link = linkInfo
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при обновлении связи модуль-сервис");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при обновлении связи модуль-сервис");
                throw new AuthClientException("Ошибка обновления связи модуль-сервис", ex);
            }
        }

        /// <inheritdoc />
        public async Task<ServiceModuleLinkResult> GetServiceModuleLinkAsync(
            string linkId,
            CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Получение связи модуль-сервис: linkId={LinkId}", linkId);

                var request = new GetServiceModuleLinkRequest
                {
                    LinkId = linkId
                };

                // A single read with the broad retry rule and no earlier call.
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.GetServiceModuleLinkAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken).ConfigureAwait(false);

                // A reply with Success true but no Link is reported as failure.
                if (!response.Success || response.Link == null)
                {
                    _logger.LogWarning("Получение связи не удалось: {Message}", response.Message);
                    return new ServiceModuleLinkResult
                    {
                        Success = false,
                        Message = response.Message
                    };
                }

                // Маппинг: DTO → ServiceModuleLink
                var linkInfo = _mapper.Map<ServiceModuleLink>(response.Link);

                // Success and Message come from the server, and Link is the mapped DTO.
                return new ServiceModuleLinkResult
                {
                    Success = true,
                    Message = response.Message,
                    Link = linkInfo
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при получении связи модуль-сервис");
                // A missing link maps through the NotFound case, so its message mentions a module
                // rather than a link.
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при получении связи модуль-сервис");
                throw new AuthClientException("Ошибка получения связи модуль-сервис", ex);
            }
        }

        /// <inheritdoc />
        public async Task<ServiceModuleLinkResult> LinkModuleToServiceAsync(
            string serviceId,
            string serviceModuleId,
            int displayOrder,
            bool isEnabled = true,
            string? customName = null,
            string? customDescription = null,
            string? constraints = null,
            string? configuration = null,
            bool requiresExtraPermission = false,
            DateTime? startDate = null,
            DateTime? endDate = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // Both ids are logged in the order module, then service.
                _logger.LogInformation("Привязка модуля {ModuleId} к сервису {ServiceId}", serviceModuleId, serviceId);

                // The module id is sent as SourceModuleId and the service id as TargetModuleId.
                // LinkType is always the fixed value "service_module_link". Nulls become empty
                // strings, and a null start or end date is sent as 0.
                var request = new CreateServiceModuleLinkRequest
                {
                    SourceModuleId = serviceModuleId,
                    TargetModuleId = serviceId,
                    LinkType = "service_module_link",
                    Description = customDescription ?? string.Empty,
                    Parameters = configuration ?? string.Empty,
                    DisplayOrder = displayOrder,
                    IsEnabled = isEnabled,
                    CustomName = customName ?? string.Empty,
                    Constraints = constraints ?? string.Empty,
                    RequiresExtraPermission = requiresExtraPermission,
                    StartDate = startDate.ToUnixTimestamp(),
                    EndDate = endDate.ToUnixTimestamp()
                };

                // Creating a link uses the non-idempotent retry rule, as creating a module does.
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.CreateServiceModuleLinkAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                    _options.Retry,
                    RetryHelper.ShouldRetryNonIdempotentGrpcError,
                    cancellationToken).ConfigureAwait(false);

                // The new link must come back in the reply. Its absence counts as failure.
                if (!response.Success || response.Link == null)
                {
                    _logger.LogWarning("Привязка модуля не удалась: {Message}", response.Message);
                    return new ServiceModuleLinkResult
                    {
                        Success = false,
                        Message = response.Message
                    };
                }

                // Маппинг: DTO → ServiceModuleLink
                var linkInfo = _mapper.Map<ServiceModuleLink>(response.Link);

                // The logged id is the one the server assigned, read from the mapped link.
                _logger.LogInformation("Модуль успешно привязан к сервису: {LinkId}", linkInfo.Id);

                return new ServiceModuleLinkResult
                {
                    Success = true,
                    Message = response.Message,
                    Link = linkInfo
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при привязке модуля к сервису");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при привязке модуля к сервису");
                throw new AuthClientException("Ошибка привязки модуля к сервису", ex);
            }
        }

        /// <inheritdoc />
        public async Task<OperationResult> UnlinkModuleFromServiceAsync(
            string linkId,
            CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Отвязка модуля от сервиса: linkId={LinkId}", linkId);

                // The link is removed by its own id; the module and service ids are not sent.
                var request = new DeleteServiceModuleLinkRequest
                {
                    LinkId = linkId
                };

                // Unlinking, like other deletions, uses the narrower retry rule.
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.DeleteServiceModuleLinkAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                    _options.Retry,
                    RetryHelper.ShouldRetryNonIdempotentGrpcError,
                    cancellationToken).ConfigureAwait(false);

                // Success picks the template, and the failure text also includes the server's
                // message.
                _logger.LogInformation(
                    response.Success ? "Модуль успешно отвязан от сервиса: {LinkId}" : "Отвязка модуля не удалась (связь {LinkId}): {Message}",
                    linkId,
                    response.Message);

                // A failure reported by the server is returned as Success false, not thrown.
                return new OperationResult
                {
                    Success = response.Success,
                    Message = response.Message
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при отвязке модуля от сервиса");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при отвязке модуля от сервиса");
                throw new AuthClientException("Ошибка отвязки модуля от сервиса", ex);
            }
        }

        /// <inheritdoc />
        public async Task<ServiceModuleLinksListResult> ListServiceModuleLinksAsync(
            string? moduleId,
            bool activeOnly = true,
            int page = 1,
            int pageSize = 50,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // A null moduleId is logged as null, but it is sent below as an empty string.
                _logger.LogInformation("Получение связей для модуля: {ModuleId}", moduleId);

                // A null moduleId is sent as an empty string. activeOnly, page and pageSize are
                // passed through unchanged.
                var request = new ListServiceModuleLinksRequest
                {
                    ModuleId = moduleId ?? string.Empty,
                    ActiveOnly = activeOnly,
                    Page = page,
                    PageSize = pageSize
                };

                // A query, so it is retried under the broad rule.
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.ListServiceModuleLinksAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken),
                    _options.Retry,
                    ShouldRetryGrpcError,
                    cancellationToken).ConfigureAwait(false);

                // Each link DTO goes through MapToServiceModuleLink, materialised once so that the
                // logged count matches the returned list.
                var links = response.Links.Select(MapToServiceModuleLink).ToList();

                _logger.LogInformation("Получено {Count} связей из {TotalCount}", links.Count, response.TotalCount);

                // As with module listing, Success is always true, Message is fixed, and Page and
                // PageSize repeat the arguments while TotalCount comes from the reply.
                return new ServiceModuleLinksListResult
                {
                    Success = true,
                    Message = "Links retrieved successfully",
                    Links = links,
                    TotalCount = response.TotalCount,
                    Page = page,
                    PageSize = pageSize
                };
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC ошибка при получении связей модулей");
                throw MapRpcException(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Неожиданная ошибка при получении связей модулей");
                throw new AuthClientException("Ошибка получения связей модулей", ex);
            }
        }

        #endregion

        #region Вспомогательные методы

        /// <summary>
        /// Проверяет, нужно ли повторить запрос при gRPC ошибке
        /// </summary>
        private bool ShouldRetryGrpcError(Exception exception)
        {
            // The broad rule used by reads, updates, activation and deactivation. Status codes
            // outside the five listed, for example NotFound or InvalidArgument, fail on the first
            // attempt without a retry.
            if (exception is RpcException rpcEx)
            {
                return rpcEx.StatusCode == StatusCode.Unavailable ||
                       rpcEx.StatusCode == StatusCode.DeadlineExceeded ||
                       rpcEx.StatusCode == StatusCode.Aborted ||
                       rpcEx.StatusCode == StatusCode.Internal ||
                       rpcEx.StatusCode == StatusCode.ResourceExhausted;
            }

            // Exceptions other than RpcException are left to RetryHelper's own check for transient
            // errors.
            return RetryHelper.IsTransientError(exception);
        }

        /// <summary>
        /// Преобразует gRPC RpcException в AuthClientException
        /// </summary>
        private Exception MapRpcException(RpcException ex)
        {
            // The status code alone picks the exception type. Only InvalidArgument and the default
            // case include the server's Detail text. Unavailable and the default case keep the
            // RpcException as the inner exception. DeadlineExceeded reports the configured
            // OperationTimeout, not the time actually spent across retries.
            return ex.StatusCode switch
            {
                StatusCode.Unauthenticated => new AuthenticationException("Требуется аутентификация"),
                StatusCode.PermissionDenied => AuthorizationException.InsufficientPermissions(),
                StatusCode.NotFound => new AuthClientException("Модуль не найден"),
                StatusCode.AlreadyExists => new AuthClientException("Модуль уже существует"),
                StatusCode.InvalidArgument => new AuthClientException("Некорректные параметры: " + ex.Status.Detail),
                StatusCode.Unavailable => ServerCommunicationException.ServerUnavailable(ex),
                StatusCode.DeadlineExceeded => ServerCommunicationException.Timeout(_options.OperationTimeout),
                _ => new ServerCommunicationException("Ошибка сервера: " + ex.Status.Detail, ex)
            };
        }

        /// <summary>
        /// Маппинг DTO ServiceModuleDto → ServiceModuleInfo
        /// </summary>
        private ServiceModuleInfo MapToServiceModuleInfo(ServiceModuleDto dto)
        {
            // Passed as a method group to Select, so list results use the same mapping as single
            // records.
            return _mapper.Map<ServiceModuleInfo>(dto);
        }

        /// <summary>
        /// Маппинг DTO ServiceModuleLinkDto → ServiceModuleLink
        /// </summary>
        private ServiceModuleLink MapToServiceModuleLink(ServiceModuleLinkDto dto)
        {
            // Used by ListServiceModuleLinksAsync through Select. The single-link methods call the
            // mapper directly with the same target type.
            return _mapper.Map<ServiceModuleLink>(dto);
        }

        #endregion
    }
}
