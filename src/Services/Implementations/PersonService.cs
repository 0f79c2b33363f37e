/*
 * Wraps a gRPC person client behind IPersonService: each public method builds a contract request
 * from its arguments, sends it through RetryHelper.ExecuteWithRetryAsync with a per-attempt
 * deadline taken from the configured operation timeout, and maps the reply to client models with
 * AutoMapper. Create and delete retry with RetryHelper's non-idempotent predicate, while the other
 * five calls use the local ShouldRetryGrpcError. A reply that reports failure becomes a failed
 * result object, not an exception. An RpcException is logged and converted by MapRpcException, and
 * any other exception is wrapped in AuthClientException. The four injected dependencies are
 * assigned once in the constructor and the class keeps no other state.
 */
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Helpers;
using AuthClient.Models.Person;
using AuthClient.Models.Requests;
using AuthClient.Models.Responses;
using AuthClient.Services.Interfaces;
using AuthServer.Contracts;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Реализация сервиса управления физическими лицами
/// </summary>
public class PersonService : IPersonService
{
    /// <summary>
    /// Generated gRPC client; every call below passes its own deadline and the caller's
    /// cancellation token to it.
    /// </summary>
    private readonly AuthServer.Contracts.PersonService.PersonServiceClient _grpcClient;
    /// <summary>
    /// Supplies OperationTimeout, used as each attempt's deadline and in the timeout exception, and
    /// Retry, the policy handed to RetryHelper; Value is read once here, at construction.
    /// </summary>
    private readonly AuthClientOptions _options;
    private readonly ILogger<PersonService> _logger;
    private readonly IMapper _mapper;

    /// <summary>
    /// Each dependency is null-checked, so a missing registration fails at construction with
    /// ArgumentNullException instead of on first use.
    /// </summary>
    public PersonService(
        AuthServer.Contracts.PersonService.PersonServiceClient grpcClient,
        IOptions<AuthClientOptions> options,
        ILogger<PersonService> logger,
        IMapper mapper)
    {
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        // The null-conditional covers both a null options wrapper and a null Value and reports
        // either as the options argument.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    /// <summary>
    /// Создать новое физическое лицо
    /// </summary>
    public async Task<PersonResult> CreatePersonAsync(
        string firstName,
        string lastName,
        string? middleName = null,
        DateTime? birthDate = null,
        Gender? gender = null,
        string? email = null,
        string? phone = null,
        string? userId = null,
        PersonType personType = PersonType.Human,
        string? notes = null,
        CancellationToken cancellationToken = default)
    {
        // The try spans request building, the call and mapping, so a mapper failure is also logged
        // and wrapped as AuthClientException.
        try
        {
            _logger.LogInformation("Создание физического лица: {FirstName} {LastName}", firstName, lastName);

            // Protobuf string fields reject null, so optional strings are sent as empty strings.
            // The server therefore cannot tell an omitted middle name, email, phone, user ID or
            // notes from an explicit empty one.
            var request = new CreatePersonRequest
            {
                FirstName = firstName,
                LastName = lastName,
                MiddleName = middleName ?? string.Empty,
                BirthDate = birthDate.HasValue ? new DateTimeOffset(DateTime.SpecifyKind(birthDate.Value, DateTimeKind.Utc)).ToUnixTimeSeconds() : 0,
                Gender = (int)(gender ?? Gender.NotSpecified),
                Email = email ?? string.Empty,
                Phone = phone ?? string.Empty,
                UserId = userId ?? string.Empty,
                PersonType = (int)personType,
                Notes = notes ?? string.Empty
            };

            // DateTime.UtcNow is read inside the lambda, so each retry attempt gets a fresh
            // OperationTimeout deadline, while all attempts reuse the same request object. Create
            // is retried only when RetryHelper's non-idempotent predicate allows it, not under the
            // broader ShouldRetryGrpcError.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.CreatePersonAsync(request, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken);
                },
                _options.Retry,
                RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken).ConfigureAwait(false);

            // A server-reported failure is returned, not thrown: Success is false, the server's
            // message is kept, and Person stays null.
            if (!response.Success)
            {
                _logger.LogWarning("Создание физического лица не удалось: {Message}", response.Message);
                return new PersonResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            // A successful reply without a Person still yields Success true with a null Person,
            // and the log line below then records a null ID.
            var person = response.Person != null
                ? _mapper.Map<AuthClient.Models.Person.PersonInfo>(response.Person)
                : null;

            _logger.LogInformation("Физическое лицо успешно создано: {PersonId}", person?.Id);

            return new PersonResult
            {
                Success = true,
                Message = response.Message,
                Person = person
            };
        }
        catch (RpcException ex)
        {
            // Reached only after the retry helper stops retrying. This catch must stay before the
            // general one, or the RpcException would be wrapped as a plain AuthClientException
            // instead of being mapped by status.
            _logger.LogError(ex, "gRPC ошибка при создании физического лица");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            // This also catches OperationCanceledException from the token and wraps it, so callers
            // see AuthClientException rather than a cancellation exception.
            _logger.LogError(ex, "Неожиданная ошибка при создании физического лица");
            throw new AuthClientException("Ошибка создания физического лица", ex);
        }
    }

    /// <summary>
    /// Получить физическое лицо по ID
    /// </summary>
    public async Task<PersonResult> GetPersonAsync(string personId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение физического лица: {PersonId}", personId);

            // A null personId makes the protobuf setter throw, which the general catch reports as
            // AuthClientException.
            var request = new GetPersonRequest { PersonId = personId };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    // Reads retry under ShouldRetryGrpcError, which also repeats Internal and
                    // Aborted failures.
                    return await _grpcClient.GetPersonAsync(request, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Получение физического лица не удалось: {Message}", response.Message);
                return new PersonResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            var person = response.Person != null
                ? _mapper.Map<AuthClient.Models.Person.PersonInfo>(response.Person)
                : null;

            return new PersonResult
            {
                Success = true,
                Message = response.Message,
                Person = person
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении физического лица");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении физического лица");
            throw new AuthClientException("Ошибка получения физического лица", ex);
        }
    }

    /// <summary>
    /// Получить физическое лицо по UserId (связь с IdentityUser)
    /// </summary>
    public async Task<PersonResult> GetPersonByUserIdAsync(string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение физического лица по UserId: {UserId}", userId);

            // As with personId, a null userId throws in the setter and is reported as
            // AuthClientException.
            var request = new GetPersonByUserIdRequest { UserId = userId };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.GetPersonByUserIdAsync(request, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // The success and failure shaping here matches GetPersonAsync; only the lookup key and
            // log text differ.
            if (!response.Success)
            {
                _logger.LogWarning("Получение физического лица по UserId не удалось: {Message}", response.Message);
                return new PersonResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            var person = response.Person != null
                ? _mapper.Map<AuthClient.Models.Person.PersonInfo>(response.Person)
                : null;

            return new PersonResult
            {
                Success = true,
                Message = response.Message,
                Person = person
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении физического лица по UserId");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении физического лица по UserId");
            throw new AuthClientException("Ошибка получения физического лица по UserId", ex);
        }
    }

    /// <summary>
    /// Обновить физическое лицо
    /// </summary>
    public async Task<PersonResult> UpdatePersonAsync(
        string personId,
        string? firstName = null,
        string? lastName = null,
        string? middleName = null,
        DateTime? birthDate = null,
        Gender? gender = null,
        string? email = null,
        string? phone = null,
        string? notes = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Обновление физического лица: {PersonId}", personId);

            // Omitted names and contact fields become empty strings and an omitted birth date
            // becomes 0, so an omitted field and an explicitly empty one send identical values.
            var request = new UpdatePersonRequest
            {
                PersonId = personId,
                FirstName = firstName ?? string.Empty,
                LastName = lastName ?? string.Empty,
                MiddleName = middleName ?? string.Empty,
                BirthDate = birthDate.HasValue ? new DateTimeOffset(DateTime.SpecifyKind(birthDate.Value, DateTimeKind.Utc)).ToUnixTimeSeconds() : 0,
                Gender = gender.HasValue ? (int)gender.Value : -1,
                Email = email ?? string.Empty,
                Phone = phone ?? string.Empty,
                Notes = notes ?? string.Empty
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    // Unlike create and delete, update is retried under ShouldRetryGrpcError, so
                    // an Internal or Aborted reply causes the same update to be sent again.
                    return await _grpcClient.UpdatePersonAsync(request, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success)
            {
                _logger.LogWarning("Обновление физического лица не удалось: {Message}", response.Message);
                return new PersonResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            var person = response.Person != null
                ? _mapper.Map<AuthClient.Models.Person.PersonInfo>(response.Person)
                : null;

            // Logs the requested personId, not the ID from the returned person, which may be null
            // here.
            _logger.LogInformation("Физическое лицо успешно обновлено: {PersonId}", personId);

            return new PersonResult
            {
                Success = true,
                Message = response.Message,
                Person = person
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при обновлении физического лица");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при обновлении физического лица");
            throw new AuthClientException("Ошибка обновления физического лица", ex);
        }
    }

    /// <summary>
    /// Удалить физическое лицо
    /// </summary>
    public async Task<OperationResult> DeletePersonAsync(string personId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Удаление физического лица: {PersonId}", personId);

            var request = new DeletePersonRequest { PersonId = personId };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    // Delete uses the non-idempotent predicate, like create.
                    return await _grpcClient.DeletePersonAsync(request, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken);
                },
                _options.Retry,
                RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Both outcomes fall through to one OperationResult that copies the server's Success
            // and Message, so a failed delete is reported in the result, not thrown.
            if (!response.Success)
            {
                _logger.LogWarning("Удаление физического лица не удалось: {Message}", response.Message);
            }
            else
            {
                _logger.LogInformation("Физическое лицо успешно удалено: {PersonId}", personId);
            }

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при удалении физического лица");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при удалении физического лица");
            throw new AuthClientException("Ошибка удаления физического лица", ex);
        }
    }

    /// <summary>
    /// Получить список физических лиц с пагинацией
    /// </summary>
    public async Task<PersonsListResult> ListPersonsAsync(
        int page = 1,
        int pageSize = 50,
        string? searchText = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение списка физических лиц: page={Page}, pageSize={PageSize}", page, pageSize);

            // Page and pageSize are forwarded unchecked, so zero or negative values reach the
            // server. A null searchText becomes an empty string.
            var request = new ListPersonsRequest
            {
                Page = page,
                PageSize = pageSize,
                SearchText = searchText ?? string.Empty
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.ListPersonsAsync(request, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // No success flag is checked here. The repeated Persons field is an empty collection
            // when nothing matches, which gives an empty list, not null.
            var persons = response.Persons.Select(p => _mapper.Map<AuthClient.Models.Person.PersonInfo>(p)).ToList();

            _logger.LogInformation("Получено {Count} физических лиц из {TotalCount}", persons.Count, response.TotalCount);

            // Success is always true with a fixed message. Page, PageSize and TotalCount come from
            // the reply, not from the arguments, so they show what the server actually applied.
            return new PersonsListResult
            {
                Success = true,
                Message = "Persons retrieved successfully",
                Persons = persons,
                TotalCount = response.TotalCount,
                Page = response.Page,
                PageSize = response.PageSize
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении списка физических лиц");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении списка физических лиц");
            throw new AuthClientException("Ошибка получения списка физических лиц", ex);
        }
    }

    /// <summary>
    /// Поиск физических лиц
    /// </summary>
    public async Task<PersonsListResult> SearchPersonsAsync(string searchTerm, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Поиск физических лиц: {SearchTerm}", searchTerm);

            // Unlike ListPersonsAsync, a null searchTerm is not replaced, so it throws in the
            // protobuf setter and ends up as AuthClientException.
            var request = new SearchPersonsRequest { SearchTerm = searchTerm };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    return await _grpcClient.SearchPersonsAsync(request, deadline: DateTime.UtcNow.Add(_options.OperationTimeout), cancellationToken: cancellationToken);
                },
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            var persons = response.Persons.Select(p => _mapper.Map<AuthClient.Models.Person.PersonInfo>(p)).ToList();

            _logger.LogInformation("Найдено {Count} физических лиц", persons.Count);

            // Built the same way as the list result: success is fixed, with paging values taken
            // from the reply.
            return new PersonsListResult
            {
                Success = true,
                Message = "Search completed successfully",
                Persons = persons,
                TotalCount = response.TotalCount,
                Page = response.Page,
                PageSize = response.PageSize
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при поиске физических лиц");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при поиске физических лиц");
            throw new AuthClientException("Ошибка поиска физических лиц", ex);
        }
    }

    /// <summary>
    /// Retry predicate for the reads, update, list and search. Unavailable, DeadlineExceeded,
    /// Aborted, Internal and ResourceExhausted are retried, while every other gRPC status, such as
    /// NotFound or PermissionDenied, ends the attempts at once.
    /// </summary>
    private bool ShouldRetryGrpcError(Exception exception)
    {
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

        // Exceptions that are not RpcException are classified by RetryHelper.IsTransientError.
        return RetryHelper.IsTransientError(exception);
    }

    /// <summary>
    /// Returns the exception instead of throwing it so each catch block can throw it. Only
    /// InvalidArgument includes the server's detail without the original exception, while
    /// Unavailable and the default case keep the RpcException as inner exception. The other cases
    /// drop both.
    /// </summary>
    private Exception MapRpcException(RpcException ex)
    {
        return ex.StatusCode switch
        {
            StatusCode.Unauthenticated => new Exceptions.AuthenticationException("Требуется аутентификация"),
            StatusCode.PermissionDenied => AuthorizationException.InsufficientPermissions(),
            StatusCode.NotFound => new AuthClientException("Физическое лицо не найдено"),
            StatusCode.AlreadyExists => new AuthClientException("Физическое лицо уже существует"),
            StatusCode.InvalidArgument => new AuthClientException($"Некорректные параметры: {ex.Status.Detail}"),
            StatusCode.Unavailable => ServerCommunicationException.ServerUnavailable(ex),
            StatusCode.DeadlineExceeded => ServerCommunicationException.Timeout(_options.OperationTimeout),
            _ => new ServerCommunicationException($"Ошибка сервера: {ex.Status.Detail}", ex)
        };
    }
}
