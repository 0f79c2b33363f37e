/*
 * Wraps the generated gRPC employee client behind IEmployeeService, turning method arguments into
 * protobuf requests and replies into client-side result objects. Each public method logs, builds
 * its request with null optional values replaced by empty strings or zero, sends it through
 * RetryHelper.ExecuteWithRetryAsync with a fresh deadline per attempt, and maps any returned
 * employees to EmployeeInfo with AutoMapper. Create, Terminate and Delete pass RetryHelper's
 * non-idempotent predicate, while the reads and Update use the broader ShouldRetryGrpcError. A
 * reply with Success false comes back as a failed result, an RpcException is translated by
 * MapRpcException, and any other exception is wrapped in AuthClientException. The four injected
 * dependencies are the only state and are never reassigned after construction.
 */
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Helpers;
using AuthClient.Models.Employee;
using AuthClient.Models.Responses;
using AuthClient.Services.Interfaces;
using AutoMapper;
using AuthServer.Contracts;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Реализация сервиса управления сотрудниками
/// </summary>
public class EmployeeService : IEmployeeService
{
    /// <summary>
    /// Generated gRPC stub; every call is made inside a retry lambda, so this one instance serves
    /// all attempts of every operation.
    /// </summary>
    private readonly AuthServer.Contracts.EmployeeService.EmployeeServiceClient _grpcClient;
    /// <summary>
    /// Supplies OperationTimeout, used both for each attempt's deadline and in the timeout
    /// exception, and Retry, the policy handed to RetryHelper on every call.
    /// </summary>
    private readonly AuthClientOptions _options;
    private readonly ILogger<EmployeeService> _logger;
    /// <summary>
    /// Converts protobuf employee messages to EmployeeInfo in every method that returns employees.
    /// </summary>
    private readonly IMapper _mapper;

    public EmployeeService(
        AuthServer.Contracts.EmployeeService.EmployeeServiceClient grpcClient,
        IOptions<AuthClientOptions> options,
        ILogger<EmployeeService> logger,
        IMapper mapper)
    {
        // Each dependency is checked once here so the methods can use the fields without further
        // null checks.
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        // Throws ArgumentNullException both when the options wrapper is null and when its Value is
        // null.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    /// <inheritdoc />
    public async Task<EmployeeResult> CreateEmployeeAsync(
        string personId,
        string organizationId,
        string? departmentId = null,
        string? positionId = null,
        DateTime? hireDate = null,
        string? employeeNumber = null,
        string? notes = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Создание сотрудника: PersonId={PersonId}, OrgId={OrganizationId}", 
                personId, organizationId);

            // Optional strings are sent as empty strings, never null. new DateTimeOffset(DateTime)
            // takes its offset from the Kind: Utc gives offset zero, while Local and Unspecified
            // use the machine's local offset, so an Unspecified hire date is read as local time
            // before conversion to Unix seconds. Without a date the field is 0.
            var request = new CreateEmployeeRequest
            {
                PersonId = personId,
                OrganizationId = organizationId,
                DepartmentId = departmentId ?? string.Empty,
                PositionId = positionId ?? string.Empty,
                HireDate = hireDate.HasValue
                    ? new DateTimeOffset(hireDate.Value).ToUnixTimeSeconds()
                    : 0,
                EmployeeNumber = employeeNumber ?? string.Empty,
                Notes = notes ?? string.Empty
            };

            // The deadline is computed inside the lambda, so each attempt gets its own full
            // OperationTimeout rather than sharing one budget: with a 10 second timeout and three
            // attempts the whole call can run about 30 seconds plus any delay the retry policy
            // adds. Create passes the same non-idempotent predicate as Terminate and Delete rather
            // than ShouldRetryGrpcError.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.CreateEmployeeAsync(
                    request, 
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken)
                .ConfigureAwait(false);

            // A rejection reported in the reply is returned as a failed result instead of thrown;
            // only exceptions reach the catch blocks below.
            if (!response.Success)
            {
                _logger.LogWarning("Создание сотрудника не удалось: {Message}", response.Message);
                return new EmployeeResult { Success = false, Message = response.Message };
            }

            // A successful reply with no employee still yields Success true with Employee null,
            // and the log line below then writes an empty id.
            var employee = response.Employee != null
                ? _mapper.Map<EmployeeInfo>(response.Employee)
                : null;

            _logger.LogInformation("Сотрудник успешно создан: {EmployeeId}", employee?.Id);

            return new EmployeeResult
            {
                Success = true,
                Message = response.Message,
                Employee = employee
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при создании сотрудника");
            // The exception from MapRpcException is thrown from this catch block, and sibling
            // catch clauses only cover the try block, so the general catch below never rewraps it
            // and the mapped type reaches the caller as is.
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при создании сотрудника");
            // Reached for anything that is not an RpcException, such as a mapping failure or an
            // exception raised by RetryHelper itself; the original is kept as the inner exception.
            throw new AuthClientException("Ошибка создания сотрудника", ex);
        }
    }

    /// <inheritdoc />
    public async Task<EmployeeResult?> GetEmployeeAsync(
        string employeeId,
        CancellationToken cancellationToken = default)
    {
        // Same flow as creation, but the read passes the broader ShouldRetryGrpcError predicate to
        // the retry helper.
        try
        {
            _logger.LogInformation("Получение сотрудника: {EmployeeId}", employeeId);

            var request = new GetEmployeeRequest
            {
                EmployeeId = employeeId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetEmployeeAsync(
                    request, 
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken)
                .ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Получение сотрудника не удалось: {Message}", response.Message);
                // A server-side failure produces a result with Success false, not a null return.
                return new EmployeeResult { Success = false, Message = response.Message };
            }

            var employee = response.Employee != null
                ? _mapper.Map<EmployeeInfo>(response.Employee)
                : null;

            return new EmployeeResult
            {
                Success = true,
                Message = response.Message,
                Employee = employee
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении сотрудника");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении сотрудника");
            throw new AuthClientException("Ошибка получения сотрудника", ex);
        }
    }

    /// <inheritdoc />
    public async Task<EmployeeResult> UpdateEmployeeAsync(
        string employeeId,
        string? departmentId = null,
        string? positionId = null,
        EmployeeStatus? employeeStatus = null,
        string? employeeNumber = null,
        string? notes = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Обновление сотрудника: {EmployeeId}", employeeId);

            // The string fields are always set, so nothing in the request tells a null argument
            // apart from an explicit empty string.
            var request = new UpdateEmployeeRequest
            {
                EmployeeId = employeeId,
                DepartmentId = departmentId ?? string.Empty,
                PositionId = positionId ?? string.Empty,
                EmployeeNumber = employeeNumber ?? string.Empty,
                Notes = notes ?? string.Empty
            };
            // A null status leaves the optional field unset, so the server keeps the current status.
            if (employeeStatus.HasValue) request.EmployeeStatus = (int)employeeStatus.Value;

            // Update uses ShouldRetryGrpcError, so Unavailable, DeadlineExceeded,
            // ResourceExhausted, Aborted and Internal all lead to another attempt carrying the
            // same request object.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.UpdateEmployeeAsync(
                    request, 
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken)
                .ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Обновление сотрудника не удалось: {Message}", response.Message);
                return new EmployeeResult { Success = false, Message = response.Message };
            }

            // Mapped the same way as in creation; the success log uses the requested id, so it
            // prints even when the reply carries no employee.
            var employee = response.Employee != null
                ? _mapper.Map<EmployeeInfo>(response.Employee)
                : null;

            _logger.LogInformation("Сотрудник успешно обновлен: {EmployeeId}", employeeId);

            return new EmployeeResult
            {
                Success = true,
                Message = response.Message,
                Employee = employee
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при обновлении сотрудника");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при обновлении сотрудника");
            throw new AuthClientException("Ошибка обновления сотрудника", ex);
        }
    }

    /// <inheritdoc />
    public async Task<OperationResult> TerminateEmployeeAsync(
        string employeeId,
        string terminationReason,
        DateTime? terminationDate = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Увольнение сотрудника: {EmployeeId}", employeeId);

            // The termination date goes through the same DateTimeOffset conversion as the hire
            // date, with 0 when none is given; the reason is passed unchanged.
            var request = new TerminateEmployeeRequest
            {
                EmployeeId = employeeId,
                TerminationReason = terminationReason,
                TerminationDate = terminationDate.HasValue
                    ? new DateTimeOffset(terminationDate.Value).ToUnixTimeSeconds()
                    : 0
            };

            // Terminate is retried only when the server was unavailable, so a call the server
            // carried out before failing is not sent a second time.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.TerminateEmployeeAsync(
                    request, 
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken)
                .ConfigureAwait(false);

            // The reply's Success and Message are copied into the result below either way; a
            // failure is only logged as a warning, not thrown.
            if (!response.Success)
            {
                _logger.LogWarning("Увольнение сотрудника не удалось: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Сотрудник успешно уволен: {EmployeeId}", employeeId);
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при увольнении сотрудника");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при увольнении сотрудника");
            throw new AuthClientException("Ошибка увольнения сотрудника", ex);
        }
    }

    /// <inheritdoc />
    public async Task<OperationResult> DeleteEmployeeAsync(
        string employeeId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Удаление сотрудника: {EmployeeId}", employeeId);

            // The request carries only the id.
            var request = new DeleteEmployeeRequest
            {
                EmployeeId = employeeId
            };

            // Delete is retried only when the server was unavailable, so no attempt reaches a
            // server that already removed the record on an earlier try.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.DeleteEmployeeAsync(
                    request, 
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken)
                .ConfigureAwait(false);

            // As with termination, the outcome is returned rather than thrown, and only the log
            // level differs between the two branches.
            if (!response.Success)
            {
                _logger.LogWarning("Удаление сотрудника не удалось: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Сотрудник успешно удален: {EmployeeId}", employeeId);
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при удалении сотрудника");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при удалении сотрудника");
            throw new AuthClientException("Ошибка удаления сотрудника", ex);
        }
    }

    /// <inheritdoc />
    public async Task<EmployeesListResult> ListEmployeesAsync(
        int page = 1,
        int pageSize = 50,
        string? organizationId = null,
        string? departmentId = null,
        bool includeTerminated = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение списка сотрудников: page={Page}, pageSize={PageSize}", 
                page, pageSize);

            // Page and pageSize are forwarded without checks, so zero or negative values reach the
            // server unchanged; null filters become empty strings.
            var request = new ListEmployeesRequest
            {
                Page = page,
                PageSize = pageSize,
                OrganizationId = organizationId ?? string.Empty,
                DepartmentId = departmentId ?? string.Empty,
                IncludeTerminated = includeTerminated
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.ListEmployeesAsync(
                    request, 
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken)
                .ConfigureAwait(false);

            // ToList maps every element right away, inside the try block, so a mapping error
            // surfaces here and is wrapped by the general catch.
            var employees = response.Employees.Select(emp => _mapper.Map<EmployeeInfo>(emp)).ToList();

            // Count is the number of employees in this reply while TotalCount is the server's
            // figure, so a first page of 50 might log 50 out of 120.
            _logger.LogInformation("Получено {Count} сотрудников из {TotalCount}", 
                employees.Count, response.TotalCount);

            // Success is set to true whenever the call returns, since this method reads no success
            // flag from the reply; failures reach the caller only as exceptions.
            return new EmployeesListResult
            {
                Success = true,
                Message = "Employees retrieved successfully",
                Employees = employees,
                TotalCount = response.TotalCount
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении списка сотрудников");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении списка сотрудников");
            throw new AuthClientException("Ошибка получения списка сотрудников", ex);
        }
    }

    /// <inheritdoc />
    public async Task<EmployeesListResult> GetEmployeesByOrganizationAsync(
        string organizationId,
        bool includeTerminated = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The organization id is copied into the request unchanged, with no empty-string
            // fallback.
            _logger.LogInformation("Получение сотрудников по организации: {OrganizationId}", organizationId);

            var request = new GetEmployeesByOrganizationRequest
            {
                OrganizationId = organizationId,
                IncludeTerminated = includeTerminated
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetEmployeesByOrganizationAsync(
                    request, 
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken)
                .ConfigureAwait(false);

            // Mapped eagerly as in ListEmployeesAsync, and the result is likewise always marked
            // successful.
            var employees = response.Employees.Select(emp => _mapper.Map<EmployeeInfo>(emp)).ToList();

            _logger.LogInformation("Получено {Count} сотрудников", employees.Count);

            return new EmployeesListResult
            {
                Success = true,
                Message = "Employees retrieved successfully",
                Employees = employees,
                TotalCount = response.TotalCount
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении сотрудников по организации");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении сотрудников по организации");
            throw new AuthClientException("Ошибка получения сотрудников по организации", ex);
        }
    }

    /// <inheritdoc />
    public async Task<EmployeesListResult> GetEmployeesByDepartmentAsync(
        string departmentId,
        bool includeTerminated = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Same pattern as the organization query, filtered by department instead.
            _logger.LogInformation("Получение сотрудников по отделу: {DepartmentId}", departmentId);

            var request = new GetEmployeesByDepartmentRequest
            {
                DepartmentId = departmentId,
                IncludeTerminated = includeTerminated
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetEmployeesByDepartmentAsync(
                    request, 
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken)
                .ConfigureAwait(false);

            // TotalCount below is passed through from the reply alongside the mapped list.
            var employees = response.Employees.Select(emp => _mapper.Map<EmployeeInfo>(emp)).ToList();

            _logger.LogInformation("Получено {Count} сотрудников", employees.Count);

            return new EmployeesListResult
            {
                Success = true,
                Message = "Employees retrieved successfully",
                Employees = employees,
                TotalCount = response.TotalCount
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении сотрудников по отделу");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении сотрудников по отделу");
            throw new AuthClientException("Ошибка получения сотрудников по отделу", ex);
        }
    }

    /// <summary>
    /// Retry predicate for operations that can be repeated. Example: Internal returns true and the
    /// call is sent again, while NotFound, InvalidArgument or Cancelled return false, ending the
    /// loop with that first exception.
    /// </summary>
    private bool ShouldRetryGrpcError(Exception exception)
    {
        if (exception is RpcException rpcException)
        {
            return rpcException.StatusCode switch
            {
                StatusCode.Unavailable => true,
                StatusCode.DeadlineExceeded => true,
                StatusCode.ResourceExhausted => true,
                StatusCode.Aborted => true,
                StatusCode.Internal => true,
                _ => false
            };
        }

        // Non-gRPC exceptions are judged by RetryHelper.IsTransientError rather than by status
        // code.
        return RetryHelper.IsTransientError(exception);
    }

    /// <summary>
    /// Returns rather than throws, so each catch site writes throw MapRpcException(ex). Only the
    /// Unavailable and default branches keep the RpcException as inner exception, and the status
    /// detail appears only in the InvalidArgument and default messages. DeadlineExceeded reports
    /// the configured OperationTimeout, which is the limit of one attempt, not the total time
    /// spent. Codes not listed, such as Cancelled, fall to the default
    /// ServerCommunicationException.
    /// </summary>
    private Exception MapRpcException(RpcException ex)
    {
        return ex.StatusCode switch
        {
            StatusCode.PermissionDenied => AuthorizationException.InsufficientPermissions(),
            StatusCode.NotFound => new AuthClientException("Сотрудник не найден"),
            StatusCode.AlreadyExists => new AuthClientException("Сотрудник уже существует"),
            StatusCode.InvalidArgument => new AuthClientException($"Некорректные параметры: {ex.Status.Detail}"),
            StatusCode.Unavailable => ServerCommunicationException.ServerUnavailable(ex),
            StatusCode.DeadlineExceeded => ServerCommunicationException.Timeout(_options.OperationTimeout),
            StatusCode.Unauthenticated => new AuthenticationException("Требуется аутентификация"),
            _ => new ServerCommunicationException($"Ошибка сервера: {ex.Status.Detail}", ex)
        };
    }
}
