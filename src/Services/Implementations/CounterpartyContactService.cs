/*
 * Wraps each counterparty-contact operation in a single gRPC call on the generated client and
 * converts the reply into the library's own result types. Every public method follows the same
 * path: log, build a protobuf request with null optional strings replaced by empty strings, run
 * the call through RetryHelper.ExecuteWithRetryAsync with a per-attempt deadline from the shared
 * options, then map the reply through AutoMapper into CounterpartyContact objects. Single-contact
 * replies that report failure or carry no contact come back as an unsuccessful result, not an
 * exception. RpcExceptions are translated by MapRpcException, and any other exception is wrapped
 * in AuthClientException. Create and Delete pass RetryHelper.ShouldRetryNonIdempotentGrpcError as
 * the retry predicate, and every other call uses the private ShouldRetryGrpcError.
 */
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Helpers;
using AuthClient.Models.Counterparty;
using AuthClient.Models.Responses;
using AuthClient.Services.Interfaces;
using AuthServer.Contracts;
using AutoMapper;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Сервис для работы с контактами контрагентов
/// </summary>
public class CounterpartyContactService : ICounterpartyContactService
{
    /// <summary>
    /// Generated gRPC client for the server's contact service. The type is written in full because
    /// this class has the same simple name, CounterpartyContactService, and the short name would
    /// resolve to this class instead.
    /// </summary>
    private readonly AuthServer.Contracts.CounterpartyContactService.CounterpartyContactServiceClient _grpcClient;
    /// <summary>
    /// Options value read once in the constructor. OperationTimeout sets each call's deadline and
    /// the DeadlineExceeded message, and Retry is handed to RetryHelper on every call.
    /// </summary>
    private readonly AuthClientOptions _options;
    private readonly ILogger<CounterpartyContactService> _logger;
    /// <summary>
    /// Converts protobuf contact messages into CounterpartyContact models. A mapping failure leaves
    /// through the calling method's general catch as AuthClientException.
    /// </summary>
    private readonly AutoMapper.IMapper _mapper;

    public CounterpartyContactService(
        AuthServer.Contracts.CounterpartyContactService.CounterpartyContactServiceClient grpcClient,
        IOptions<AuthClientOptions> options,
        ILogger<CounterpartyContactService> logger,
        AutoMapper.IMapper mapper)
    {
        // Each dependency is checked here, so a missing registration fails when the service is
        // built rather than on its first call.
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        // Both a null options wrapper and a null Value throw. The ?. operator turns a null wrapper
        // into null before ?? runs.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    /// <summary>
    /// Создает новый контакт контрагента
    /// </summary>
    public async Task<CounterpartyContactResult> CreateCounterpartyContactAsync(
        string counterpartyId,
        int type,
        string organizationId,
        string name,
        string? departmentId = null,
        string? employeeContactId = null,
        string? personId = null,
        string? title = null,
        string? address = null,
        bool isPrimary = false,
        string? responsibility = null,
        string? languages = null,
        string? timeZone = null,
        string? additionalInfo = null,
        string? notes = null,
        DateTime? lastContactDate = null,
        int displayOrder = 0,
        CancellationToken cancellationToken = default)
    {
        // The try covers request building, the call and the mapping. An exception thrown inside
        // the RpcException catch is not caught again by the general catch, so the mapped exception
        // reaches the caller unchanged.
        try
        {
            _logger.LogInformation("Создание контакта контрагента: {Name} для контрагента {CounterpartyId}", name, counterpartyId);

            // Optional strings become empty strings because generated protobuf string setters
            // reject null. The required counterpartyId, organizationId and name are passed as
            // given, so a null there throws while the request is built and ends up wrapped in
            // AuthClientException. LastContactDate is sent as Unix seconds. new
            // DateTimeOffset(value) uses offset zero for a Utc DateTime and the local offset
            // otherwise, so 1970-01-01 00:01:00 marked Utc gives 60, while a Local or Unspecified
            // value shifts by the machine's offset. A null date is sent as 0, the same number the
            // epoch itself produces.
            var request = new CreateCounterpartyContactRequest
            {
                CounterpartyId = counterpartyId,
                Type = type,
                OrganizationId = organizationId,
                Name = name,
                DepartmentId = departmentId ?? string.Empty,
                EmployeeContactId = employeeContactId ?? string.Empty,
                PersonId = personId ?? string.Empty,
                Title = title ?? string.Empty,
                Address = address ?? string.Empty,
                IsPrimary = isPrimary,
                Responsibility = responsibility ?? string.Empty,
                Languages = languages ?? string.Empty,
                TimeZone = timeZone ?? string.Empty,
                AdditionalInfo = additionalInfo ?? string.Empty,
                Notes = notes ?? string.Empty,
                LastContactDate = lastContactDate.HasValue ? new DateTimeOffset(lastContactDate.Value).ToUnixTimeSeconds() : 0,
                DisplayOrder = displayOrder
            };

            // The deadline is computed inside the lambda, so each invocation of the delegate gets
            // a fresh OperationTimeout window from the moment it starts. With a 30-second timeout,
            // for example, every attempt gets 30 seconds rather than 30 seconds in total. Creation
            // passes RetryHelper.ShouldRetryNonIdempotentGrpcError rather than the private
            // ShouldRetryGrpcError.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.CreateCounterpartyContactAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken).ConfigureAwait(false);

            // A reply with Success true but no Contact also counts as a failure, so a successful
            // result always carries a mapped contact. Only the server message is passed back, and
            // no exception is raised.
            if (!response.Success || response.Contact == null)
            {
                _logger.LogWarning("Создание контакта контрагента не удалось: {Message}", response.Message);
                return new CounterpartyContactResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // Mapping happens before the success log so the log can show the Id from the returned
            // contact, which is not among this method's inputs.
            var contact = _mapper.Map<CounterpartyContact>(response.Contact);

            _logger.LogInformation("Контакт контрагента успешно создан: {ContactId}", contact.Id);
            return new CounterpartyContactResult
            {
                Success = true,
                Message = response.Message,
                Contact = contact
            };
        }
        catch (RpcException ex)
        {
            // Logged before translation, so the log keeps the original gRPC status and detail even
            // when the mapped exception drops them.
            _logger.LogError(ex, "gRPC ошибка при создании контакта контрагента");
            // MapRpcException only builds the exception, and it is thrown here. The RpcException
            // survives as an inner exception only for Unavailable and the fallback arm.
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            // Anything else is logged and wrapped so callers see AuthClientException with the
            // original as InnerException. This covers mapping failures, null-argument errors from
            // request setters, and any OperationCanceledException that reaches here.
            _logger.LogError(ex, "Неожиданная ошибка при создании контакта контрагента");
            throw new AuthClientException("Ошибка создания контакта контрагента", ex);
        }
    }

    /// <summary>
    /// Получает контакт контрагента по ID
    /// </summary>
    public async Task<CounterpartyContactResult> GetCounterpartyContactAsync(
        string contactId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение контакта контрагента: {ContactId}", contactId);

            var request = new GetCounterpartyContactRequest
            {
                Id = contactId
            };

            // Reads use the private ShouldRetryGrpcError, so the Unavailable, DeadlineExceeded,
            // Aborted, Internal and ResourceExhausted statuses are eligible for retry.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetCounterpartyContactAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Same rule as creation: a missing contact counts as failure even when Success is
            // true. A NotFound status instead arrives as an RpcException and becomes an
            // AuthClientException, so callers must handle both outcomes.
            if (!response.Success || response.Contact == null)
            {
                _logger.LogWarning("Получение контакта контрагента не удалось: {Message}", response.Message);
                return new CounterpartyContactResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            return new CounterpartyContactResult
            {
                Success = true,
                Message = response.Message,
                Contact = _mapper.Map<CounterpartyContact>(response.Contact)
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении контакта контрагента");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении контакта контрагента");
            throw new AuthClientException("Ошибка получения контакта контрагента", ex);
        }
    }

    /// <summary>
    /// Обновляет контакт контрагента
    /// </summary>
    public async Task<CounterpartyContactResult> UpdateCounterpartyContactAsync(
        string contactId,
        string? name = null,
        string? departmentId = null,
        string? employeeContactId = null,
        string? personId = null,
        string? title = null,
        string? address = null,
        bool? isPrimary = null,
        string? responsibility = null,
        string? languages = null,
        string? timeZone = null,
        string? additionalInfo = null,
        string? notes = null,
        DateTime? lastContactDate = null,
        int? displayOrder = null,
        bool? isMarkedAsOutdated = null,
        string? outdatedReason = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Обновление контакта контрагента: {ContactId}", contactId);

            // Every unset optional string is sent as an empty string. The flags, date and order
            // are optional fields, left unset when null, so the server keeps their values.
            var request = new UpdateCounterpartyContactRequest
            {
                Id = contactId,
                Name = name ?? string.Empty,
                DepartmentId = departmentId ?? string.Empty,
                EmployeeContactId = employeeContactId ?? string.Empty,
                PersonId = personId ?? string.Empty,
                Title = title ?? string.Empty,
                Address = address ?? string.Empty,
                Responsibility = responsibility ?? string.Empty,
                Languages = languages ?? string.Empty,
                TimeZone = timeZone ?? string.Empty,
                AdditionalInfo = additionalInfo ?? string.Empty,
                Notes = notes ?? string.Empty,
                OutdatedReason = outdatedReason ?? string.Empty
            };
            // The tests use HasValue, so an explicit false or 0 is still sent. For example,
            // displayOrder 0 sets DisplayOrder to 0, while null leaves it unset.
            if (isPrimary.HasValue) request.IsPrimary = isPrimary.Value;
            // Same Unix-seconds conversion as creation, so the DateTime Kind decides the offset.
            // Here a null date sends nothing instead of 0.
            if (lastContactDate.HasValue) request.LastContactDate = new DateTimeOffset(lastContactDate.Value).ToUnixTimeSeconds();
            if (displayOrder.HasValue) request.DisplayOrder = displayOrder.Value;
            // outdatedReason sits in the initializer as a plain string, so it is always sent
            // (empty when null) whatever isMarkedAsOutdated holds.
            if (isMarkedAsOutdated.HasValue) request.IsMarkedAsOutdated = isMarkedAsOutdated.Value;

            // The update is retried with ShouldRetryGrpcError, the same predicate reads use. Every
            // attempt resends the same request object built above.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.UpdateCounterpartyContactAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success || response.Contact == null)
            {
                _logger.LogWarning("Обновление контакта контрагента не удалось: {Message}", response.Message);
                return new CounterpartyContactResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            var contact = _mapper.Map<CounterpartyContact>(response.Contact);

            // Logs the requested contactId rather than the Id of the returned contact.
            _logger.LogInformation("Контакт контрагента успешно обновлен: {ContactId}", contactId);
            return new CounterpartyContactResult
            {
                Success = true,
                Message = response.Message,
                Contact = contact
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при обновлении контакта контрагента");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при обновлении контакта контрагента");
            throw new AuthClientException("Ошибка обновления контакта контрагента", ex);
        }
    }

    /// <summary>
    /// Удаляет контакт контрагента
    /// </summary>
    public async Task<OperationResult> DeleteCounterpartyContactAsync(
        string contactId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Удаление контакта контрагента: {ContactId}", contactId);

            var request = new DeleteCounterpartyContactRequest
            {
                Id = contactId
            };

            // Deletion shares creation's retry predicate,
            // RetryHelper.ShouldRetryNonIdempotentGrpcError, not the private one the other calls
            // use.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.DeleteCounterpartyContactAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken).ConfigureAwait(false);

            // The server's Success flag and message pass straight through. A false Success is
            // neither logged nor thrown, so the caller must check the result.
            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при удалении контакта контрагента");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при удалении контакта контрагента");
            throw new AuthClientException("Ошибка удаления контакта контрагента", ex);
        }
    }

    /// <summary>
    /// Получает список контактов контрагентов с пагинацией
    /// </summary>
    public async Task<CounterpartyContactsListResult> ListCounterpartyContactsAsync(
        int page = 1,
        int pageSize = 50,
        string? counterpartyId = null,
        string? organizationId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение списка контактов контрагентов: page={Page}", page);

            // page and pageSize go out as given, with defaults of page 1 and 50 per page. Null
            // filters become empty strings, which the request cannot tell apart from an explicit
            // empty filter.
            var request = new ListCounterpartyContactsRequest
            {
                Page = page,
                PageSize = pageSize,
                CounterpartyId = counterpartyId ?? string.Empty,
                OrganizationId = organizationId ?? string.Empty
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.ListCounterpartyContactsAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Each protobuf contact is mapped one by one. Generated repeated fields are never
            // null, so an empty reply gives an empty list.
            var contacts = response.Contacts.Select(c => _mapper.Map<CounterpartyContact>(c)).ToList();

            _logger.LogInformation("Получено {Count} контактов из {TotalCount}", contacts.Count, response.TotalCount);
            // The result is marked successful with a fixed English message whenever the call
            // returns. Of the reply, only the list, TotalCount, Page and PageSize are read, and
            // the paging values reflect what the server reports, not the requested page and
            // pageSize.
            return new CounterpartyContactsListResult
            {
                Success = true,
                Message = "Contacts retrieved successfully",
                Contacts = contacts,
                TotalCount = response.TotalCount,
                Page = response.Page,
                PageSize = response.PageSize
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении списка контактов контрагентов");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении списка контактов контрагентов");
            throw new AuthClientException("Ошибка получения списка контактов контрагентов", ex);
        }
    }

    /// <summary>
    /// Получает контакты по контрагенту
    /// </summary>
    public async Task<CounterpartyContactsListResult> GetByCounterpartyIdAsync(
        string counterpartyId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение контактов контрагента: {CounterpartyId}", counterpartyId);

            // Only the counterparty id is sent. There is no paging input, so the server alone
            // decides how many contacts come back.
            var request = new GetByCounterpartyIdRequest
            {
                CounterpartyId = counterpartyId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetByCounterpartyIdAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Same per-item mapping as the paged list, so the count logged below is the length of
            // this reply's list.
            var contacts = response.Contacts.Select(c => _mapper.Map<CounterpartyContact>(c)).ToList();

            _logger.LogInformation("Найдено {Count} контактов для контрагента {CounterpartyId}", contacts.Count, counterpartyId);
            // TotalCount, Page and PageSize are copied from the reply even though the request
            // carried no paging values, so they are whatever the server fills in.
            return new CounterpartyContactsListResult
            {
                Success = true,
                Message = "Contacts retrieved successfully",
                Contacts = contacts,
                TotalCount = response.TotalCount,
                Page = response.Page,
                PageSize = response.PageSize
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении контактов контрагента");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении контактов контрагента");
            throw new AuthClientException("Ошибка получения контактов контрагента", ex);
        }
    }

    /// <summary>
    /// Получает контакты по организации
    /// </summary>
    public async Task<CounterpartyContactsListResult> GetByOrganizationIdAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение контактов организации: {OrganizationId}", organizationId);

            // Organization lookup sends only the id. A null organizationId is not coalesced here
            // and fails in the request setter, becoming AuthClientException.
            var request = new GetByOrganizationIdRequest
            {
                OrganizationId = organizationId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetByOrganizationIdAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Mapping failures for any single contact abort the whole call, and no partial list is
            // returned.
            var contacts = response.Contacts.Select(c => _mapper.Map<CounterpartyContact>(c)).ToList();

            _logger.LogInformation("Найдено {Count} контактов для организации {OrganizationId}", contacts.Count, organizationId);
            // Built the same way as the other list results: always successful once the call
            // returns, with paging fields taken from the reply.
            return new CounterpartyContactsListResult
            {
                Success = true,
                Message = "Contacts retrieved successfully",
                Contacts = contacts,
                TotalCount = response.TotalCount,
                Page = response.Page,
                PageSize = response.PageSize
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении контактов организации");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении контактов организации");
            throw new AuthClientException("Ошибка получения контактов организации", ex);
        }
    }

    /// <summary>
    /// Получает контакты по подразделению
    /// </summary>
    public async Task<CounterpartyContactsListResult> GetByDepartmentIdAsync(
        string departmentId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение контактов отдела: {DepartmentId}", departmentId);

            // The department lookup has its own request type,
            // GetCounterpartyContactsByDepartmentIdRequest, and is sent to the client's
            // GetByDepartmentIdAsync.
            var request = new GetCounterpartyContactsByDepartmentIdRequest
            {
                DepartmentId = departmentId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetByDepartmentIdAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            var contacts = response.Contacts.Select(c => _mapper.Map<CounterpartyContact>(c)).ToList();

            // The log records how many contacts this reply held, not TotalCount.
            _logger.LogInformation("Найдено {Count} контактов для отдела {DepartmentId}", contacts.Count, departmentId);
            return new CounterpartyContactsListResult
            {
                Success = true,
                Message = "Contacts retrieved successfully",
                Contacts = contacts,
                TotalCount = response.TotalCount,
                Page = response.Page,
                PageSize = response.PageSize
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении контактов отдела");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении контактов отдела");
            throw new AuthClientException("Ошибка получения контактов отдела", ex);
        }
    }

    /// <summary>
    /// Получает основной контакт контрагента
    /// </summary>
    public async Task<CounterpartyContactResult> GetPrimaryContactAsync(
        string counterpartyId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение основного контакта контрагента: {CounterpartyId}", counterpartyId);

            var request = new GetPrimaryContactRequest
            {
                CounterpartyId = counterpartyId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetPrimaryContactAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // A missing primary contact shows up either as Success false or as an absent Contact.
            // Both produce an unsuccessful result with the server's message, whereas a NotFound
            // status throws instead.
            if (!response.Success || response.Contact == null)
            {
                _logger.LogWarning("Получение основного контакта не удалось: {Message}", response.Message);
                return new CounterpartyContactResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            return new CounterpartyContactResult
            {
                Success = true,
                Message = response.Message,
                Contact = _mapper.Map<CounterpartyContact>(response.Contact)
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении основного контакта");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении основного контакта");
            throw new AuthClientException("Ошибка получения основного контакта", ex);
        }
    }

    /// <summary>
    /// Отмечает контакт как неактуальный
    /// </summary>
    public async Task<CounterpartyContactResult> MarkAsOutdatedAsync(
        string contactId,
        string markedByOrganizationId,
        string reason,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Отметка контакта как неактуального: {ContactId}", contactId);

            // Unlike the optional fields elsewhere, markedByOrganizationId and reason are not
            // coalesced, so a null value throws from the protobuf setter and is reported as
            // AuthClientException.
            var request = new MarkAsOutdatedRequest
            {
                Id = contactId,
                MarkedByOrganizationId = markedByOrganizationId,
                Reason = reason
            };

            // This state change uses the same retry predicate as reads, not the one creation and
            // deletion use.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.MarkAsOutdatedAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Success requires both the flag and a returned contact. The caller receives the
            // contact as the server sends it back after marking.
            if (!response.Success || response.Contact == null)
            {
                _logger.LogWarning("Отметка контакта как неактуального не удалась: {Message}", response.Message);
                return new CounterpartyContactResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            return new CounterpartyContactResult
            {
                Success = true,
                Message = response.Message,
                Contact = _mapper.Map<CounterpartyContact>(response.Contact)
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при отметке контакта как неактуального");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при отметке контакта как неактуального");
            throw new AuthClientException("Ошибка отметки контакта как неактуального", ex);
        }
    }

    /// <summary>
    /// Миграция контакта в Person
    /// </summary>
    public async Task<CounterpartyContactResult> MigrateToPersonAsync(
        string contactId,
        string personId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Миграция контакта в Person: {ContactId} -> {PersonId}", contactId, personId);

            // Both ids are passed without coalescing, so null for either fails while the request
            // is built.
            var request = new MigrateToPersonRequest
            {
                Id = contactId,
                PersonId = personId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.MigrateToPersonAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // When the reply has no contact or a false flag, the caller gets only the server's
            // message and no contact.
            if (!response.Success || response.Contact == null)
            {
                _logger.LogWarning("Миграция контакта в Person не удалась: {Message}", response.Message);
                return new CounterpartyContactResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            return new CounterpartyContactResult
            {
                Success = true,
                Message = response.Message,
                Contact = _mapper.Map<CounterpartyContact>(response.Contact)
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при миграции контакта в Person");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при миграции контакта в Person");
            throw new AuthClientException("Ошибка миграции контакта в Person", ex);
        }
    }

    /// <summary>
    /// Получает контакты доступные для миграции
    /// </summary>
    public async Task<CounterpartyContactsListResult> GetMigrateableContactsAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение контактов доступных для миграции");

            // No fields are set on the request, so the server alone decides which contacts qualify
            // and how they are paged.
            var request = new GetMigrateableContactsRequest();

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetMigrateableContactsAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // An empty reply yields an empty list, and the result is still marked successful.
            var contacts = response.Contacts.Select(c => _mapper.Map<CounterpartyContact>(c)).ToList();

            _logger.LogInformation("Найдено {Count} контактов доступных для миграции", contacts.Count);
            // Paging values come from the reply, as in the other list methods, although none were
            // requested.
            return new CounterpartyContactsListResult
            {
                Success = true,
                Message = "Migrateable contacts retrieved successfully",
                Contacts = contacts,
                TotalCount = response.TotalCount,
                Page = response.Page,
                PageSize = response.PageSize
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении контактов доступных для миграции");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении контактов доступных для миграции");
            throw new AuthClientException("Ошибка получения контактов доступных для миграции", ex);
        }
    }

    /// <summary>
    /// Устанавливает контакт как основной для контрагента
    /// </summary>
    public async Task<CounterpartyContactResult> SetPrimaryContactAsync(
        string contactId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Установка контакта как основного: {ContactId}", contactId);

            var request = new SetPrimaryContactRequest
            {
                Id = contactId
            };

            // Only the contact id is sent. The counterparty it belongs to is not part of the
            // request.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.SetPrimaryContactAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Only the single contact from the reply is mapped and returned. A reply without it is
            // reported as an unsuccessful result.
            if (!response.Success || response.Contact == null)
            {
                _logger.LogWarning("Установка контакта как основного не удалась: {Message}", response.Message);
                return new CounterpartyContactResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            return new CounterpartyContactResult
            {
                Success = true,
                Message = response.Message,
                Contact = _mapper.Map<CounterpartyContact>(response.Contact)
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при установке контакта как основного");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при установке контакта как основного");
            throw new AuthClientException("Ошибка установки контакта как основного", ex);
        }
    }

    // === Private Methods ===

    private bool ShouldRetryGrpcError(Exception exception)
    {
        // Retry predicate for every call except Create and Delete. For an RpcException, only the
        // five statuses listed return true. For example, Unavailable is retried, while NotFound,
        // InvalidArgument or PermissionDenied return false and are not retried.
        if (exception is RpcException rpcException)
        {
            return rpcException.StatusCode switch
            {
                StatusCode.Unavailable => true,
                StatusCode.DeadlineExceeded => true,
                StatusCode.Aborted => true,
                StatusCode.Internal => true,
                StatusCode.ResourceExhausted => true,
                _ => false
            };
        }

        // Exceptions that are not RpcException are judged by RetryHelper.IsTransientError rather
        // than by status code.
        return RetryHelper.IsTransientError(exception);
    }

    /// <summary>
    /// Translates a gRPC status into the client's exception types. It builds the exception, and the
    /// catch blocks throw it. Server detail text is kept for InvalidArgument and the fallback arm,
    /// while NotFound and AlreadyExists get fixed messages that do not name the id.
    /// DeadlineExceeded reports the configured OperationTimeout, not the time actually spent across
    /// attempts. Statuses without an arm, such as Internal, Aborted, ResourceExhausted and
    /// Cancelled, fall to the ServerCommunicationException fallback with the RpcException as its
    /// inner exception.
    /// </summary>
    private Exception MapRpcException(RpcException ex)
    {
        return ex.StatusCode switch
        {
            StatusCode.Unauthenticated => new AuthenticationException("Требуется аутентификация"),
            StatusCode.PermissionDenied => AuthorizationException.InsufficientPermissions(),
            StatusCode.NotFound => new AuthClientException("Контакт контрагента не найден"),
            StatusCode.AlreadyExists => new AuthClientException("Контакт контрагента уже существует"),
            StatusCode.InvalidArgument => new AuthClientException("Некорректные параметры: " + ex.Status.Detail),
            StatusCode.Unavailable => ServerCommunicationException.ServerUnavailable(ex),
            StatusCode.DeadlineExceeded => ServerCommunicationException.Timeout(_options.OperationTimeout),
            _ => new ServerCommunicationException("Ошибка сервера: " + ex.Status.Detail, ex)
        };
    }
}
