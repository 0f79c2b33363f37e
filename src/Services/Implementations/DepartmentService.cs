/*
 * Client-side wrapper that turns department operations into gRPC calls on the department contract
 * and converts the replies into client result models. Each public method follows the same path: it
 * logs, builds a protobuf request with nulls replaced by empty strings, and sends it through
 * RetryHelper with a per-attempt deadline of the configured OperationTimeout. A reply with Success
 * false becomes a failed result, and a successful one becomes mapped DepartmentInfo or
 * DepartmentUser objects. Create and delete retry through RetryHelper's non-idempotent predicate,
 * while the other calls use the local ShouldRetryGrpcError. An RpcException that leaves the retry
 * loop is translated by MapRpcException into a client exception, and any other exception is
 * wrapped in AuthClientException.
 */
using AuthServer.Contracts;
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Helpers;
using AuthClient.Models.Department;
using AuthClient.Models.Responses;
using AuthClient.Services.Interfaces;
using AutoMapper;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using DepartmentServiceClient = AuthServer.Contracts.DepartmentService.DepartmentServiceClient;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Реализация сервиса управления отделами
/// </summary>
public class DepartmentService : IDepartmentService
{
    /// <summary>
    /// Generated gRPC stub; each of the twelve public methods sends exactly one kind of request
    /// through it, possibly several times when RetryHelper repeats an attempt.
    /// </summary>
    private readonly DepartmentServiceClient _grpcClient;
    /// <summary>
    /// Unwrapped options kept from the constructor: OperationTimeout sets each attempt's deadline
    /// and the timeout reported by MapRpcException, and Retry is handed to every RetryHelper call.
    /// </summary>
    private readonly AuthClientOptions _options;
    private readonly ILogger<DepartmentService> _logger;
    /// <summary>
    /// Converts every protobuf department into DepartmentInfo; department users are not converted
    /// through it but copied field by field in GetDepartmentUsersAsync.
    /// </summary>
    private readonly IMapper _mapper;

    /// <summary>
    /// Конструктор сервиса отделов
    /// </summary>
    /// <param name="grpcClient">gRPC клиент для DepartmentService</param>
    /// <param name="options">Опции AuthClient</param>
    /// <param name="logger">Логгер</param>
    /// <param name="mapper">Маппер</param>
    public DepartmentService(
        DepartmentServiceClient grpcClient,
        IOptions<AuthClientOptions> options,
        ILogger<DepartmentService> logger,
        IMapper mapper)
    {
        // Each dependency is checked here, so a misconfigured container fails at construction
        // rather than on the first call.
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        // Throws both when the IOptions wrapper is null and when its Value is null; only the
        // unwrapped value is stored, not the wrapper.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    /// <inheritdoc />
    public async Task<DepartmentResult> CreateDepartmentAsync(
        string organizationId,
        string code,
        string name,
        string? description,
        string? parentDepartmentId = null,
        int sortOrder = 0,
        string? counterpartyId = null,
        bool isPublic = true,
        string? externalCode = null,
        string? email = null,
        string? phone = null,
        string? address = null,
        CancellationToken cancellationToken = default)
    {
        // The two catch blocks also cover request building and mapping, so any failure inside the
        // method leaves it as an exception; only a server reply with Success false comes back as a
        // result.
        try
        {
            _logger.LogInformation("Создание отдела: {Code} в организации {OrganizationId}", code, organizationId);

            // Protobuf string fields reject null, so each optional argument falls back to an empty
            // string, and sortOrder is sent as DisplayOrder. organizationId, code and name are
            // assigned as given; a null among them makes the generated setter throw
            // ArgumentNullException, which the general catch wraps in AuthClientException. For
            // example, description null and email "a@b" send Description "" and Email "a@b".
            var request = new CreateDepartmentRequest
            {
                OrganizationId = organizationId,
                Code = code,
                Name = name,
                Description = description ?? string.Empty,
                ParentDepartmentId = parentDepartmentId ?? string.Empty,
                DisplayOrder = sortOrder,
                CounterpartyId = counterpartyId ?? string.Empty,
                IsPublic = isPublic,
                ExternalCode = externalCode ?? string.Empty,
                Email = email ?? string.Empty,
                Phone = phone ?? string.Empty,
                Address = address ?? string.Empty
            };

            // The lambda computes the deadline on every call, so each attempt gets a full
            // OperationTimeout counted from its own start. With a 10 s timeout and three attempts,
            // the caller can wait about 30 s plus the retry delays. The same request object is
            // resent on each attempt.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    // Create uses RetryHelper's non-idempotent predicate rather than the local
                    // ShouldRetryGrpcError, which would also repeat the call after
                    // DeadlineExceeded, Aborted or Internal.
                    return await _grpcClient.CreateDepartmentAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Success false is a failure reported by the server, not an exception: it is returned
            // with the server's message and no Department, and it is logged only as a warning.
            if (!response.Success)
            {
                _logger.LogWarning("Создание отдела не удалось: {Message}", response.Message);
                return new DepartmentResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // A successful reply can still lack a department message; Department then stays null
            // instead of the mapper being handed null.
            var department = response.Department != null ? _mapper.Map<DepartmentInfo>(response.Department) : null;

            // department?.Id writes null into the log when the reply carried no department.
            _logger.LogInformation("Отдел успешно создан: {DepartmentId}", department?.Id);

            return new DepartmentResult
            {
                Success = true,
                Message = response.Message,
                Department = department
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(rpcEx, "gRPC ошибка при создании отдела");
            // MapRpcException only builds the exception, so the stack trace starts in this catch;
            // the original RpcException is kept as inner exception only in the Unavailable and
            // fallback branches.
            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при создании отдела");
            // Reached by every exception that is not an RpcException, including setter and mapper
            // errors and an OperationCanceledException if one escapes the retry helper; all of
            // them surface as AuthClientException with the original as inner exception.
            throw new AuthClientException("Ошибка создания отдела", ex);
        }
    }

    /// <inheritdoc />
    public async Task<DepartmentResult> GetDepartmentAsync(
        string departmentId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение отдела: {DepartmentId}", departmentId);

            // A null departmentId throws in the generated setter and ends up wrapped by the
            // general catch below, not as an RpcException.
            var request = new GetDepartmentRequest
            {
                DepartmentId = departmentId
            };

            // A read, so it uses the local predicate, which retries Unavailable, DeadlineExceeded,
            // Aborted, Internal and ResourceExhausted.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.GetDepartmentAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Unlike a NotFound status, which is thrown as an exception, a server that answers
            // with Success false gives the caller a result with Success false.
            if (!response.Success)
            {
                _logger.LogWarning("Получение отдела не удалось: {Message}", response.Message);
                return new DepartmentResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // Success true with a null Department is possible when the reply has no department, so
            // callers need to check both.
            var department = response.Department != null ? _mapper.Map<DepartmentInfo>(response.Department) : null;

            return new DepartmentResult
            {
                Success = true,
                Message = response.Message,
                Department = department
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(rpcEx, "gRPC ошибка при получении отдела");
            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении отдела");
            throw new AuthClientException("Ошибка получения отдела", ex);
        }
    }

    /// <inheritdoc />
    public async Task<DepartmentResult> UpdateDepartmentAsync(
        string departmentId,
        string? code,
        string? name,
        string? description,
        string? parentDepartmentId = null,
        int sortOrder = 0,
        string? counterpartyId = null,
        bool isPublic = true,
        string? externalCode = null,
        string? email = null,
        string? phone = null,
        string? address = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Unlike create, code and name may be null here too. sortOrder and isPublic have no
            // unset value: a call that omits them sends DisplayOrder 0 and IsPublic true.
            _logger.LogInformation("Обновление отдела: {DepartmentId}", departmentId);

            // Update uses the same empty-string convention as create, so an empty value in an
            // optional field may mean "clear it" rather than "leave unchanged", depending on the
            // server. A null code or name is sent empty, which leaves the stored one.
            var request = new UpdateDepartmentRequest
            {
                DepartmentId = departmentId,
                Code = code ?? string.Empty,
                Name = name ?? string.Empty,
                Description = description ?? string.Empty,
                ParentDepartmentId = parentDepartmentId ?? string.Empty,
                DisplayOrder = sortOrder,
                CounterpartyId = counterpartyId ?? string.Empty,
                IsPublic = isPublic,
                ExternalCode = externalCode ?? string.Empty,
                Email = email ?? string.Empty,
                Phone = phone ?? string.Empty,
                Address = address ?? string.Empty
            };

            // Update is retried with the local predicate used by reads, so an attempt that ended
            // in DeadlineExceeded or Internal is sent again with the same values.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.UpdateDepartmentAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Обновление отдела не удалось: {Message}", response.Message);
                return new DepartmentResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // The reply's department may be absent even on success, leaving Department null in the
            // returned result.
            var department = response.Department != null ? _mapper.Map<DepartmentInfo>(response.Department) : null;

            // Logs the departmentId passed in, not an id read from the reply.
            _logger.LogInformation("Отдел успешно обновлен: {DepartmentId}", departmentId);

            return new DepartmentResult
            {
                Success = true,
                Message = response.Message,
                Department = department
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(rpcEx, "gRPC ошибка при обновлении отдела");
            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при обновлении отдела");
            throw new AuthClientException("Ошибка обновления отдела", ex);
        }
    }

    /// <inheritdoc />
    public async Task<OperationResult> ActivateDepartmentAsync(
        string departmentId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Активация отдела: {DepartmentId}", departmentId);

            var request = new ActivateDepartmentRequest
            {
                DepartmentId = departmentId
            };

            // Uses the local predicate: an activation whose attempt ended in DeadlineExceeded is
            // sent again with the same id.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.ActivateDepartmentAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // The branches only choose the log level; they do not change what is returned.
            if (!response.Success)
            {
                _logger.LogWarning("Активация отдела не удалась: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Отдел успешно активирован: {DepartmentId}", departmentId);
            }

            // Success and Message are copied from the reply whatever the outcome, so a server-side
            // refusal reaches the caller as Success false instead of an exception.
            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(rpcEx, "gRPC ошибка при активации отдела");
            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при активации отдела");
            throw new AuthClientException("Ошибка активации отдела", ex);
        }
    }

    /// <inheritdoc />
    public async Task<OperationResult> DeactivateDepartmentAsync(
        string departmentId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Деактивация отдела: {DepartmentId}", departmentId);

            var request = new DeactivateDepartmentRequest
            {
                DepartmentId = departmentId
            };

            // Same retry rule as activation: the local predicate, including DeadlineExceeded and
            // Internal.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.DeactivateDepartmentAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Деактивация отдела не удалась: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Отдел успешно деактивирован: {DepartmentId}", departmentId);
            }

            // Same shape as activation: the reply's Success and Message are returned unchanged in
            // both branches.
            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(rpcEx, "gRPC ошибка при деактивации отдела");
            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при деактивации отдела");
            throw new AuthClientException("Ошибка деактивации отдела", ex);
        }
    }

    /// <inheritdoc />
    public async Task<OperationResult> DeleteDepartmentAsync(
        string departmentId,
        bool forceDelete = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Удаление отдела: {DepartmentId}, forceDelete={ForceDelete}", departmentId, forceDelete);

            // forceDelete is passed through unchanged; what it allows is decided by the server,
            // not here.
            var request = new DeleteDepartmentRequest
            {
                DepartmentId = departmentId,
                ForceDelete = forceDelete
            };

            // Delete is retried only when the server was unavailable, so an attempt that timed out
            // after the server deleted the department is not answered with NotFound by a repeat.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.DeleteDepartmentAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken).ConfigureAwait(false);

            // A delete refused by the server, for example for a department with children when
            // forceDelete is false, comes back as Success false if the server reports it that way
            // rather than as a status code.
            if (!response.Success)
            {
                _logger.LogWarning("Удаление отдела не удалось: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Отдел успешно удален: {DepartmentId}", departmentId);
            }

            // The result is built from the reply in both branches, as in activation and
            // deactivation.
            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(rpcEx, "gRPC ошибка при удалении отдела");
            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при удалении отдела");
            throw new AuthClientException("Ошибка удаления отдела", ex);
        }
    }

    /// <inheritdoc />
    public async Task<DepartmentsListResult> ListDepartmentsAsync(
        string organizationId,
        int page = 1,
        int pageSize = 50,
        bool includeInactive = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение списка отделов организации: {OrganizationId}", organizationId);

            // page and pageSize are sent as given with no range check here; for example page 0 or
            // a negative pageSize reaches the server unchanged.
            var request = new ListDepartmentsRequest
            {
                OrganizationId = organizationId,
                Page = page,
                PageSize = pageSize,
                IncludeInactive = includeInactive
            };

            // A read, retried with the local predicate like GetDepartmentAsync.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.ListDepartmentsAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Получение списка отделов не удалось: {Message}", response.Message);
                return new DepartmentsListResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // Departments is a protobuf repeated field and is never null, so an empty page yields
            // an empty list rather than an exception.
            var departments = response.Departments.Select(d => _mapper.Map<DepartmentInfo>(d)).ToList();

            _logger.LogInformation("Получено {Count} отделов из {TotalCount}", departments.Count, response.TotalCount);

            // Page and PageSize echo the arguments, not values from the reply, while TotalCount is
            // the server's count across all pages. For example, page 3 with pageSize 50 and
            // TotalCount 120 would hold the last 20 departments if the server counts pages from 1.
            return new DepartmentsListResult
            {
                Success = true,
                Message = response.Message,
                Departments = departments,
                TotalCount = response.TotalCount,
                Page = page,
                PageSize = pageSize
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(rpcEx, "gRPC ошибка при получении списка отделов");
            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении списка отделов");
            throw new AuthClientException("Ошибка получения списка отделов", ex);
        }
    }

    /// <inheritdoc />
    public async Task<DepartmentsListResult> GetChildDepartmentsAsync(
        string parentDepartmentId,
        bool includeInactive = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение дочерних отделов: {ParentDepartmentId}", parentDepartmentId);

            // Children are requested by parent id alone; no organization id is sent.
            var request = new GetChildDepartmentsRequest
            {
                ParentDepartmentId = parentDepartmentId,
                IncludeInactive = includeInactive
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.GetChildDepartmentsAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Получение дочерних отделов не удалось: {Message}", response.Message);
                return new DepartmentsListResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // Each child is mapped through the same DepartmentInfo mapping as single departments.
            var departments = response.Departments.Select(d => _mapper.Map<DepartmentInfo>(d)).ToList();

            _logger.LogInformation("Получено {Count} дочерних отделов", departments.Count);

            // This list is not paged: TotalCount is the number of items in this reply, and Page
            // and PageSize are left unset.
            return new DepartmentsListResult
            {
                Success = true,
                Message = response.Message,
                Departments = departments,
                TotalCount = departments.Count
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(rpcEx, "gRPC ошибка при получении дочерних отделов");
            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении дочерних отделов");
            throw new AuthClientException("Ошибка получения дочерних отделов", ex);
        }
    }

    /// <inheritdoc />
    public async Task<DepartmentsListResult> GetRootDepartmentsAsync(
        string organizationId,
        bool includeInactive = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение корневых отделов организации: {OrganizationId}", organizationId);

            // Root departments are requested by organization; which departments count as roots is
            // decided by the server.
            var request = new GetRootDepartmentsRequest
            {
                OrganizationId = organizationId,
                IncludeInactive = includeInactive
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.GetRootDepartmentsAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Получение корневых отделов не удалось: {Message}", response.Message);
                return new DepartmentsListResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            var departments = response.Departments.Select(d => _mapper.Map<DepartmentInfo>(d)).ToList();

            _logger.LogInformation("Получено {Count} корневых отделов", departments.Count);

            // As with child departments, TotalCount equals the count of this reply and Page and
            // PageSize are not set.
            return new DepartmentsListResult
            {
                Success = true,
                Message = response.Message,
                Departments = departments,
                TotalCount = departments.Count
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(rpcEx, "gRPC ошибка при получении корневых отделов");
            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении корневых отделов");
            throw new AuthClientException("Ошибка получения корневых отделов", ex);
        }
    }

    /// <inheritdoc />
    public async Task<DepartmentsListResult> GetDepartmentHierarchyAsync(
        string organizationId,
        bool includeInactive = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение иерархии отделов: {OrganizationId}", organizationId);

            var request = new GetDepartmentHierarchyRequest
            {
                OrganizationId = organizationId,
                IncludeInactive = includeInactive
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.GetDepartmentHierarchyAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Получение иерархии отделов не удалось: {Message}", response.Message);
                return new DepartmentsListResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // The hierarchy arrives as one flat list in the order the server sent; no tree is
            // built here.
            var departments = response.Departments.Select(d => _mapper.Map<DepartmentInfo>(d)).ToList();

            _logger.LogInformation("Получено {Count} отделов в иерархии", departments.Count);

            // TotalCount is the length of that flat list, e.g. 12 for a reply with 12 departments
            // at any depth.
            return new DepartmentsListResult
            {
                Success = true,
                Message = response.Message,
                Departments = departments,
                TotalCount = departments.Count
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(rpcEx, "gRPC ошибка при получении иерархии отделов");
            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении иерархии отделов");
            throw new AuthClientException("Ошибка получения иерархии отделов", ex);
        }
    }

    /// <inheritdoc />
    public async Task<DepartmentsListResult> GetDepartmentPathAsync(
        string departmentId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение пути отдела: {DepartmentId}", departmentId);

            var request = new GetDepartmentPathRequest
            {
                DepartmentId = departmentId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.GetDepartmentPathAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Получение пути отдела не удалось: {Message}", response.Message);
                return new DepartmentsListResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // Reads the Path field rather than Departments and keeps the server's order of levels;
            // a reply with three path entries gives TotalCount 3.
            var departments = response.Path.Select(d => _mapper.Map<DepartmentInfo>(d)).ToList();

            _logger.LogInformation("Получен путь отдела из {Count} уровней", departments.Count);

            return new DepartmentsListResult
            {
                Success = true,
                Message = response.Message,
                Departments = departments,
                TotalCount = departments.Count
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(rpcEx, "gRPC ошибка при получении пути отдела");
            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении пути отдела");
            throw new AuthClientException("Ошибка получения пути отдела", ex);
        }
    }

    /// <inheritdoc />
    public async Task<DepartmentUsersResult> GetDepartmentUsersAsync(
        string departmentId,
        int page = 1,
        int pageSize = 50,
        bool includeInactive = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение пользователей отдела: {DepartmentId}", departmentId);

            // Same paging arguments as ListDepartmentsAsync, also sent without any range check.
            var request = new GetDepartmentUsersRequest
            {
                DepartmentId = departmentId,
                Page = page,
                PageSize = pageSize,
                IncludeInactive = includeInactive
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.GetDepartmentUsersAsync(
                        request,
                        deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                        cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Получение пользователей отдела не удалось: {Message}", response.Message);
                return new DepartmentUsersResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // Users are copied field by field instead of through _mapper, so a field added to the
            // user message reaches DepartmentUser only if it is added here.
            var users = response.Users.Select(u => new DepartmentUser
            {
                UserId = u.UserId,
                Username = u.Username,
                Email = u.Email,
                PositionTitle = u.PositionTitle,
                IsActive = u.IsActive,
                IsPrimaryAssignment = u.IsPrimaryAssignment
            }).ToList();

            _logger.LogInformation("Получено {Count} пользователей из {TotalCount}", users.Count, response.TotalCount);

            // Page and PageSize again echo the arguments, and TotalCount is the server's total
            // across pages, not users.Count.
            return new DepartmentUsersResult
            {
                Success = true,
                Message = response.Message,
                Users = users,
                TotalCount = response.TotalCount,
                Page = page,
                PageSize = pageSize
            };
        }
        catch (RpcException rpcEx)
        {
            _logger.LogError(rpcEx, "gRPC ошибка при получении пользователей отдела");
            throw MapRpcException(rpcEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении пользователей отдела");
            throw new AuthClientException("Ошибка получения пользователей отдела", ex);
        }
    }
    /// <summary>
    /// Retry predicate for reads, update, activate and deactivate. An RpcException is retried only
    /// for Unavailable, DeadlineExceeded, Aborted, Internal or ResourceExhausted, and every other
    /// status, such as NotFound or PermissionDenied, fails at once. Exceptions of other types are
    /// judged by RetryHelper.IsTransientError.
    /// </summary>
    private bool ShouldRetryGrpcError(Exception exception)
    {
        if (exception is RpcException rpcEx)
        {
            var statusCode = rpcEx.StatusCode;
            return statusCode == Grpc.Core.StatusCode.Unavailable ||
                   statusCode == Grpc.Core.StatusCode.DeadlineExceeded ||
                   statusCode == Grpc.Core.StatusCode.Aborted ||
                   statusCode == Grpc.Core.StatusCode.Internal ||
                   statusCode == Grpc.Core.StatusCode.ResourceExhausted;
        }

        return RetryHelper.IsTransientError(exception);
    }

    /// <summary>
    /// Converts a gRPC status into the client's exception types and returns it for the caller to
    /// throw. Every method shares it, so NotFound and AlreadyExists are always reported as a
    /// department not found or already existing, even for calls keyed by an organization id.
    /// </summary>
    private Exception MapRpcException(RpcException ex)
    {
        // InvalidArgument and the fallback put the server's Status.Detail into the message.
        // DeadlineExceeded reports the configured OperationTimeout, which limits one attempt, not
        // the total time across retries. Any status not listed, such as Cancelled, or Internal
        // once retries are used up, becomes a ServerCommunicationException with the RpcException
        // inside.
        return ex.StatusCode switch
        {
            Grpc.Core.StatusCode.PermissionDenied => AuthorizationException.InsufficientPermissions(),
            Grpc.Core.StatusCode.NotFound => new AuthClientException("Отдел не найден"),
            Grpc.Core.StatusCode.AlreadyExists => new AuthClientException("Отдел уже существует"),
            Grpc.Core.StatusCode.InvalidArgument => new AuthClientException($"Некорректные параметры: {ex.Status.Detail}"),
            Grpc.Core.StatusCode.Unavailable => ServerCommunicationException.ServerUnavailable(ex),
            Grpc.Core.StatusCode.DeadlineExceeded => ServerCommunicationException.Timeout(_options.OperationTimeout),
            Grpc.Core.StatusCode.Unauthenticated => new AuthenticationException("Требуется аутентификация"),
            _ => new ServerCommunicationException($"Ошибка сервера: {ex.Status.Detail}", ex)
        };
    }
}
