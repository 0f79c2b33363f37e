/*
 * Wraps a generated gRPC counterparty client behind ICounterpartyService, turning method
 * parameters into proto requests and proto replies into client result models through AutoMapper.
 * Every call goes through RetryHelper.ExecuteWithRetryAsync with a lambda that builds its deadline
 * from OperationTimeout each time it runs. Each operation picks its own retry predicate: create
 * and delete use RetryHelper.ShouldRetryNonIdempotentGrpcError, and the rest use the local
 * ShouldRetryGrpcError. Update is a read-then-write that first fetches the current record and
 * copies the fields it has no parameters for. RpcExceptions are logged and turned into client
 * exceptions by MapRpcException, and any other exception is logged and wrapped in
 * AuthClientException.
 */
#pragma warning disable CS8602
#pragma warning disable CS8619
#pragma warning disable CS8620

using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Helpers;
using AuthClient.Models.Counterparty;
using AuthClient.Models.Responses;
using AuthClient.Services.Interfaces;
using AutoMapper;
using AuthServer.Contracts;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Implementation of the counterparty service for gRPC counterparty operations
/// </summary>
public class CounterpartyService : ICounterpartyService
{
    /// <summary>
    /// Generated gRPC stub. Each public method calls exactly one of its RPCs, except
    /// UpdateCounterpartyAsync, which calls GetCounterpartyAsync and then UpdateCounterpartyAsync.
    /// </summary>
    private readonly AuthServer.Contracts.CounterpartyService.CounterpartyServiceClient _grpcClient;
    /// <summary>
    /// Read once in the constructor. OperationTimeout sets every per-call deadline and the timeout
    /// reported on DeadlineExceeded, and Retry is handed to every RetryHelper call.
    /// </summary>
    private readonly AuthClientOptions _options;
    private readonly ILogger<CounterpartyService> _logger;
    /// <summary>
    /// Converts proto Counterparty and jurisdiction-data messages into CounterpartyInfo and
    /// JurisdictionData on the success paths.
    /// </summary>
    private readonly IMapper _mapper;

    public CounterpartyService(
        AuthServer.Contracts.CounterpartyService.CounterpartyServiceClient grpcClient,
        IOptions<AuthClientOptions> options,
        ILogger<CounterpartyService> logger,
        IMapper mapper)
    {
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        // The null-conditional access makes both a null IOptions and a null Value raise
        // ArgumentNullException naming options.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    /// <inheritdoc />
    public async Task<AuthClient.Models.Responses.CounterpartyResult> CreateCounterpartyAsync(
        string legalName,
        string? tradingName,
        string? legalAddress,
        string? city,
        string? region,
        string? postalCode,
        string? countryCode,
        string? website,
        string jurisdiction,
        AuthClient.Models.Counterparty.CounterpartyType counterpartyType = AuthClient.Models.Counterparty.CounterpartyType.Client,
        string? jurisdictionSpecificData = null,
        CancellationToken cancellationToken = default)
    {
        // RpcException is caught first so that gRPC status codes become specific client
        // exceptions, and the general catch below takes everything else.
        try
        {
            _logger.LogInformation("Создание контрагента: {LegalName}", legalName);

            // Сериализуем юрисдикционные данные
            var jurisdictionData = new
            {
                City = city ?? string.Empty,
                Region = region ?? string.Empty,
                PostalCode = postalCode ?? string.Empty,
                CountryCode = countryCode ?? string.Empty,
                Jurisdiction = jurisdiction ?? string.Empty,
                SpecificData = jurisdictionSpecificData
            };
            // Jurisdiction fields travel as a JSON string in AdditionalInfo. With default
            // System.Text.Json options, property names stay PascalCase and a null SpecificData is
            // written as null. For example, city "Oslo" with every other argument null yields
            // {"City":"Oslo","Region":"","PostalCode":"","CountryCode":"","Jurisdiction":"","SpecificData":null}.
            var additionalInfo = JsonSerializer.Serialize(jurisdictionData);

            // Generated protobuf string setters reject null, hence the empty-string fallbacks.
            // legalName has no fallback, so a null name raises ArgumentNullException here, and the
            // general catch wraps it in AuthClientException. Postal, physical, phone, email, bank
            // and notes fields are always sent empty on create.
            var request = new CreateCounterpartyRequest
            {
                Name = legalName,
                ShortName = tradingName ?? string.Empty,
                LegalAddress = legalAddress ?? string.Empty,
                PostalAddress = string.Empty,
                PhysicalAddress = string.Empty,
                Phone = string.Empty,
                Email = string.Empty,
                Website = website ?? string.Empty,
                CounterpartyType = ConvertToProtoCounterpartyType(counterpartyType),
                BankDetails = string.Empty,
                AdditionalInfo = additionalInfo,
                Notes = string.Empty
            };

            // The deadline is computed inside the lambda, so each time RetryHelper invokes it an
            // attempt gets a fresh OperationTimeout window. Create takes RetryHelper's
            // non-idempotent predicate instead of ShouldRetryGrpcError, whose retryable set
            // includes Internal, Aborted and DeadlineExceeded, outcomes after which the server may
            // already hold the new record.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.CreateCounterpartyAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken).ConfigureAwait(false);

            // A reply counts as success only when Success is set and a Counterparty message is
            // present. In generated proto3 C# an unset message field is null, so a Success reply
            // without a body still returns a failure result carrying the server's Message, and no
            // exception is thrown on this path.
            if (!response.Success || response.Counterparty == null)
            {
                _logger.LogWarning("Создание контрагента не удалось: {Message}", response.Message);
                return new AuthClient.Models.Responses.CounterpartyResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            var counterpartyInfo = _mapper.Map<CounterpartyInfo>(response.Counterparty);
            // The logged Id comes from the mapped reply, because the caller supplies no id on
            // create.
            _logger.LogInformation("Контрагент успешно создан: {CounterpartyId}", counterpartyInfo.Id);

            return new AuthClient.Models.Responses.CounterpartyResult
            {
                Success = true,
                Message = response.Message,
                Counterparty = counterpartyInfo
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при создании контрагента");
            // MapRpcException returns the exception so it can be thrown here. Because it is thrown
            // inside this catch clause, the catch (Exception) below does not see it, and it
            // reaches the caller as mapped. Only the Unavailable and default branches keep the
            // RpcException as the inner exception.
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при создании контрагента");
            // Anything else ends up here: a serialization or mapping failure, or an
            // ArgumentNullException from a proto setter. It is wrapped with this message, and the
            // original becomes the inner exception.
            throw new AuthClientException("Ошибка создания контрагента", ex);
        }
    }

    /// <inheritdoc />
    public async Task<AuthClient.Models.Responses.CounterpartyResult> GetCounterpartyAsync(
        string counterpartyId,
        bool includeContacts = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение контрагента: {CounterpartyId}", counterpartyId);

            var request = new GetCounterpartyRequest
            {
                CounterpartyId = counterpartyId,
                IncludeContacts = includeContacts
            };

            // Reads use ShouldRetryGrpcError, which retries DeadlineExceeded, ResourceExhausted,
            // Aborted, Internal and Unavailable, and defers non-gRPC exceptions to
            // RetryHelper.IsTransientError.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetCounterpartyAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Same rule as create. A NotFound sent as a gRPC status is thrown and mapped, while a
            // reply with Success false or no Counterparty comes back as a failure result.
            if (!response.Success || response.Counterparty == null)
            {
                _logger.LogWarning("Получение контрагента не удалось: {Message}", response.Message);
                return new AuthClient.Models.Responses.CounterpartyResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            var counterpartyInfo = _mapper.Map<CounterpartyInfo>(response.Counterparty);

            return new AuthClient.Models.Responses.CounterpartyResult
            {
                Success = true,
                Message = response.Message,
                Counterparty = counterpartyInfo
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении контрагента");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении контрагента");
            throw new AuthClientException("Ошибка получения контрагента", ex);
        }
    }

    /// <inheritdoc />
    public async Task<AuthClient.Models.Responses.CounterpartyResult> UpdateCounterpartyAsync(
        string counterpartyId,
        string legalName,
        string? tradingName,
        string? legalAddress,
        string? city,
        string? region,
        string? postalCode,
        string? countryCode,
        string? website,
        string jurisdiction,
        AuthClient.Models.Counterparty.CounterpartyType? counterpartyType = null,
        string? jurisdictionSpecificData = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Обновление контрагента: {CounterpartyId}", counterpartyId);

            // Сначала получаем текущие данные контрагента
            var getCurrentRequest = new GetCounterpartyRequest
            {
                CounterpartyId = counterpartyId,
                IncludeContacts = false
            };

            // The snapshot read has its own deadline and retries. If it fails with an
            // RpcException, the update is never sent and the exception is mapped as usual.
            var currentResponse = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetCounterpartyAsync(
                    getCurrentRequest,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // A failed snapshot read ends the method before any write and returns the read's
            // Message.
            if (!currentResponse.Success || currentResponse.Counterparty == null)
            {
                _logger.LogWarning("Не удалось получить текущие данные контрагента: {Message}", currentResponse.Message);
                return new AuthClient.Models.Responses.CounterpartyResult
                {
                    Success = false,
                    Message = currentResponse.Message
                };
            }

            // Fields this method has no parameter for are copied from this snapshot: postal and
            // physical address, phone, email, bank details and reliability rating. The request
            // then carries their current values instead of empty strings.
            var current = currentResponse.Counterparty;

            // Сериализуем юрисдикционные данные
            var jurisdictionData = new
            {
                City = city ?? string.Empty,
                Region = region ?? string.Empty,
                PostalCode = postalCode ?? string.Empty,
                CountryCode = countryCode ?? string.Empty,
                Jurisdiction = jurisdiction ?? string.Empty,
                SpecificData = jurisdictionSpecificData
            };
            // Built exactly as in CreateCounterpartyAsync. AdditionalInfo is rebuilt from the
            // parameters alone and is not merged with whatever the snapshot held.
            var additionalInfo = JsonSerializer.Serialize(jurisdictionData);

            // The serialized jurisdiction JSON is sent in AdditionalInfo, as on create. A null
            // counterpartyType keeps the type read in the snapshot.
            var request = new UpdateCounterpartyRequest
            {
                CounterpartyId = counterpartyId,
                Name = legalName,
                ShortName = tradingName ?? string.Empty,
                LegalAddress = legalAddress ?? string.Empty,
                PostalAddress = current.PostalAddress ?? string.Empty,
                PhysicalAddress = current.PhysicalAddress ?? string.Empty,
                Phone = current.Phone ?? string.Empty,
                Email = current.Email ?? string.Empty,
                Website = website ?? string.Empty,
                BankDetails = current.BankDetails ?? string.Empty,
                ReliabilityRating = current.ReliabilityRating,
                CounterpartyType = counterpartyType.HasValue ? ConvertToProtoCounterpartyType(counterpartyType.Value) : current.CounterpartyType,
                AdditionalInfo = additionalInfo
            };

            // Unlike create, the write itself retries under ShouldRetryGrpcError, so an Internal,
            // Aborted or DeadlineExceeded failure leads to the same full request being sent again.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.UpdateCounterpartyAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            if (!response.Success || response.Counterparty == null)
            {
                _logger.LogWarning("Обновление контрагента не удалось: {Message}", response.Message);
                return new AuthClient.Models.Responses.CounterpartyResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            var counterpartyInfo = _mapper.Map<CounterpartyInfo>(response.Counterparty);
            // Logs the requested id rather than the one in the reply.
            _logger.LogInformation("Контрагент успешно обновлен: {CounterpartyId}", counterpartyId);

            return new AuthClient.Models.Responses.CounterpartyResult
            {
                Success = true,
                Message = response.Message,
                Counterparty = counterpartyInfo
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при обновлении контрагента");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при обновлении контрагента");
            throw new AuthClientException("Ошибка обновления контрагента", ex);
        }
    }

    /// <inheritdoc />
    public async Task<OperationResult> ActivateCounterpartyAsync(
        string counterpartyId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Активация контрагента: {CounterpartyId}", counterpartyId);

            var request = new ActivateCounterpartyRequest
            {
                CounterpartyId = counterpartyId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.ActivateCounterpartyAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // The server's Success and Message pass straight through. A false Success is neither
            // logged as a warning nor turned into an exception.
            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при активации контрагента");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при активации контрагента");
            throw new AuthClientException("Ошибка активации контрагента", ex);
        }
    }

    /// <inheritdoc />
    public async Task<OperationResult> DeactivateCounterpartyAsync(
        string counterpartyId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Деактивация контрагента: {CounterpartyId}", counterpartyId);

            var request = new DeactivateCounterpartyRequest
            {
                CounterpartyId = counterpartyId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.DeactivateCounterpartyAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Same pass-through as activation. The call retries under ShouldRetryGrpcError.
            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при деактивации контрагента");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при деактивации контрагента");
            throw new AuthClientException("Ошибка деактивации контрагента", ex);
        }
    }

    /// <inheritdoc />
    public async Task<OperationResult> DeleteCounterpartyAsync(
        string counterpartyId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Удаление контрагента: {CounterpartyId}", counterpartyId);

            var request = new DeleteCounterpartyRequest
            {
                CounterpartyId = counterpartyId
            };

            // Delete, like create, retries only as far as
            // RetryHelper.ShouldRetryNonIdempotentGrpcError allows.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.DeleteCounterpartyAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                RetryHelper.ShouldRetryNonIdempotentGrpcError,
                cancellationToken).ConfigureAwait(false);

            return new OperationResult
            {
                Success = response.Success,
                Message = response.Message
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при удалении контрагента");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при удалении контрагента");
            throw new AuthClientException("Ошибка удаления контрагента", ex);
        }
    }

    /// <inheritdoc />
    public async Task<AuthClient.Models.Responses.CounterpartiesListResult> ListCounterpartiesAsync(
        int page = 1,
        int pageSize = 50,
        bool activeOnly = true,
        string? jurisdiction = null,
        string? countryCode = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение списка контрагентов: page={Page}", page);

            // page and pageSize are forwarded without checks, with defaults 1 and 50, so zero or
            // negative values reach the server as given. Null filters become empty strings.
            var request = new ListCounterpartiesRequest
            {
                Page = page,
                PageSize = pageSize,
                ActiveOnly = activeOnly,
                Jurisdiction = jurisdiction ?? string.Empty,
                CountryCode = countryCode ?? string.Empty
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.ListCounterpartiesAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Only Counterparties and TotalCount are read from the reply. Each proto item is
            // mapped on its own, and an empty repeated field yields an empty list.
            var counterparties = response.Counterparties.Select(c => _mapper.Map<CounterpartyInfo>(c)).ToList();

            // Compares this page against the server total, for example 50 of 230 when more pages
            // remain.
            _logger.LogInformation("Получено {Count} контрагентов из {TotalCount}",
                counterparties.Count, response.TotalCount);

            // Success is always true once the call returns, and Message is fixed text. Page and
            // PageSize echo the request values, not anything the server reports. TotalCount lets a
            // caller derive the page count, for example 230 at size 50 gives 5 pages.
            return new AuthClient.Models.Responses.CounterpartiesListResult
            {
                Success = true,
                Message = "Counterparties retrieved successfully",
                Counterparties = counterparties,
                TotalCount = response.TotalCount,
                Page = page,
                PageSize = pageSize
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении списка контрагентов");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении списка контрагентов");
            throw new AuthClientException("Ошибка получения списка контрагентов", ex);
        }
    }

    /// <inheritdoc />
    public async Task<AuthClient.Models.Responses.CounterpartiesListResult> SearchCounterpartiesAsync(
        string searchTerm,
        int page = 1,
        int pageSize = 50,
        bool activeOnly = true,
        string? jurisdiction = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Поиск контрагентов: {SearchTerm}", searchTerm);

            // searchTerm has no fallback, so null raises ArgumentNullException from the generated
            // setter and ends up wrapped as AuthClientException. An empty term is sent as is.
            var request = new SearchCounterpartiesRequest
            {
                SearchTerm = searchTerm,
                Page = page,
                PageSize = pageSize,
                ActiveOnly = activeOnly,
                Jurisdiction = jurisdiction ?? string.Empty
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.SearchCounterpartiesAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            var counterparties = response.Counterparties.Select(c => _mapper.Map<CounterpartyInfo>(c)).ToList();

            _logger.LogInformation("Найдено {Count} контрагентов", counterparties.Count);

            // Same result shape as ListCounterpartiesAsync, with its own fixed message.
            return new AuthClient.Models.Responses.CounterpartiesListResult
            {
                Success = true,
                Message = "Counterparties found successfully",
                Counterparties = counterparties,
                TotalCount = response.TotalCount,
                Page = page,
                PageSize = pageSize
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при поиске контрагентов");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при поиске контрагентов");
            throw new AuthClientException("Ошибка поиска контрагентов", ex);
        }
    }

    /// <inheritdoc />
    public async Task<AuthClient.Models.Responses.CounterpartiesListResult> GetCounterpartiesByJurisdictionAsync(
        string jurisdiction,
        int page = 1,
        int pageSize = 50,
        bool activeOnly = true,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение контрагентов по юрисдикции: {Jurisdiction}", jurisdiction);

            // jurisdiction is required here and has no empty-string fallback, unlike the optional
            // filter in list and search, so null fails in the setter.
            var request = new GetCounterpartiesByJurisdictionRequest
            {
                Jurisdiction = jurisdiction,
                Page = page,
                PageSize = pageSize,
                ActiveOnly = activeOnly
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetCounterpartiesByJurisdictionAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            var counterparties = response.Counterparties.Select(c => _mapper.Map<CounterpartyInfo>(c)).ToList();

            // Unlike list and search, nothing is logged about the number returned.
            return new AuthClient.Models.Responses.CounterpartiesListResult
            {
                Success = true,
                Message = "Counterparties retrieved successfully",
                Counterparties = counterparties,
                TotalCount = response.TotalCount,
                Page = page,
                PageSize = pageSize
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении контрагентов по юрисдикции");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении контрагентов по юрисдикции");
            throw new AuthClientException("Ошибка получения контрагентов по юрисдикции", ex);
        }
    }

    /// <inheritdoc />
    public async Task<AuthClient.Models.Responses.JurisdictionDataResult> GetCounterpartyJurisdictionDataAsync(
        string counterpartyId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Получение юрисдикционных данных: {CounterpartyId}", counterpartyId);

            var request = new GetCounterpartyJurisdictionDataRequest
            {
                CounterpartyId = counterpartyId
            };

            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.GetCounterpartyJurisdictionDataAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Requires Success and a Data message, the same rule as the counterparty reads.
            if (!response.Success || response.Data == null)
            {
                _logger.LogWarning("Получение юрисдикционных данных не удалось: {Message}", response.Message);
                return new AuthClient.Models.Responses.JurisdictionDataResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            return new AuthClient.Models.Responses.JurisdictionDataResult
            {
                Success = true,
                Message = response.Message,
                Data = _mapper.Map<JurisdictionData>(response.Data)
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при получении юрисдикционных данных");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при получении юрисдикционных данных");
            throw new AuthClientException("Ошибка получения юрисдикционных данных", ex);
        }
    }

    /// <inheritdoc />
    public async Task<AuthClient.Models.Responses.JurisdictionDataResult> UpdateCounterpartyJurisdictionDataAsync(
        string counterpartyId,
        string? taxId,
        string? registrationNumber,
        string? vatNumber,
        string? legalForm,
        string? regulatoryAuthority,
        string? licenseNumber,
        DateTime? registrationDate = null,
        string? additionalData = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Обновление юрисдикционных данных: {CounterpartyId}", counterpartyId);

            // A null argument and an explicit empty string both go out as an empty string.
            // RegistrationDate is sent as Unix seconds, with 0 for a null date. new
            // DateTimeOffset(DateTime) takes its offset from the value's Kind: Utc uses zero,
            // while Local and Unspecified use the machine's local offset. So an Unspecified
            // midnight on a UTC+3 host is sent 10800 seconds earlier than the same value marked
            // Utc.
            var request = new UpdateCounterpartyJurisdictionDataRequest
            {
                CounterpartyId = counterpartyId,
                TaxId = taxId ?? string.Empty,
                RegistrationNumber = registrationNumber ?? string.Empty,
                VatNumber = vatNumber ?? string.Empty,
                LegalForm = legalForm ?? string.Empty,
                RegulatoryAuthority = regulatoryAuthority ?? string.Empty,
                LicenseNumber = licenseNumber ?? string.Empty,
                RegistrationDate = registrationDate.HasValue ? new DateTimeOffset(registrationDate.Value).ToUnixTimeSeconds() : 0,
                AdditionalData = additionalData ?? string.Empty
            };

            // This update retries under ShouldRetryGrpcError, not the non-idempotent predicate
            // used by create and delete.
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async () => await _grpcClient.UpdateCounterpartyJurisdictionDataAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
                    cancellationToken: cancellationToken),
                _options.Retry,
                ShouldRetryGrpcError,
                cancellationToken).ConfigureAwait(false);

            // Same Success-and-Data rule as the jurisdiction read.
            if (!response.Success || response.Data == null)
            {
                _logger.LogWarning("Обновление юрисдикционных данных не удалось: {Message}", response.Message);
                return new AuthClient.Models.Responses.JurisdictionDataResult
                {
                    Success = false,
                    Message = response.Message
                };
            }

            return new AuthClient.Models.Responses.JurisdictionDataResult
            {
                Success = true,
                Message = response.Message,
                Data = _mapper.Map<JurisdictionData>(response.Data)
            };
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC ошибка при обновлении юрисдикционных данных");
            throw MapRpcException(ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Неожиданная ошибка при обновлении юрисдикционных данных");
            throw new AuthClientException("Ошибка обновления юрисдикционных данных", ex);
        }
    }

    /// <summary>
    /// Retry predicate for every call except create and delete. It retries five gRPC statuses:
    /// DeadlineExceeded, ResourceExhausted, Aborted, Internal and Unavailable. Every other status,
    /// including Cancelled, returns false, and the explicit false arms give the same answer as the
    /// discard arm.
    /// </summary>
    private bool ShouldRetryGrpcError(Exception exception)
    {
        if (exception is RpcException rpcEx)
        {
            return rpcEx.StatusCode switch
            {
                StatusCode.DeadlineExceeded => true,
                StatusCode.ResourceExhausted => true,
                StatusCode.Aborted => true,
                StatusCode.Internal => true,
                StatusCode.Unavailable => true,
                StatusCode.NotFound => false,
                StatusCode.AlreadyExists => false,
                StatusCode.InvalidArgument => false,
                StatusCode.PermissionDenied => false,
                StatusCode.Unauthenticated => false,
                _ => false
            };
        }
        // Exceptions that are not RpcException are judged by RetryHelper.IsTransientError.
        return RetryHelper.IsTransientError(exception);
    }

    /// <summary>
    /// Convert Client library CounterpartyType to Server proto CounterpartyType
    /// </summary>
    private AuthServer.Contracts.CounterpartyType ConvertToProtoCounterpartyType(AuthClient.Models.Counterparty.CounterpartyType type)
    {
        // Unknown, and any value outside the named members such as an integer cast to the enum,
        // maps to Unspecified. Create defaults to Client, and update calls this only when a type
        // is passed.
        return type switch
        {
            AuthClient.Models.Counterparty.CounterpartyType.Unknown => AuthServer.Contracts.CounterpartyType.Unspecified,
            AuthClient.Models.Counterparty.CounterpartyType.Client => AuthServer.Contracts.CounterpartyType.Client,
            AuthClient.Models.Counterparty.CounterpartyType.Supplier => AuthServer.Contracts.CounterpartyType.Supplier,
            AuthClient.Models.Counterparty.CounterpartyType.Partner => AuthServer.Contracts.CounterpartyType.Partner,
            AuthClient.Models.Counterparty.CounterpartyType.Competitor => AuthServer.Contracts.CounterpartyType.Competitor,
            AuthClient.Models.Counterparty.CounterpartyType.Government => AuthServer.Contracts.CounterpartyType.Government,
            AuthClient.Models.Counterparty.CounterpartyType.Internal => AuthServer.Contracts.CounterpartyType.Internal,
            _ => AuthServer.Contracts.CounterpartyType.Unspecified
        };
    }

    /// <summary>
    /// Map gRPC exceptions to appropriate client exceptions
    /// </summary>
    private Exception MapRpcException(RpcException ex)
    {
        // Returns rather than throws, so each catch writes throw MapRpcException(ex). NotFound and
        // AlreadyExists get fixed counterparty messages whichever RPC failed, so a NotFound from
        // the update's snapshot read looks the same as one from the write. Only InvalidArgument
        // and the default arm include ex.Status.Detail. Cancelled, ResourceExhausted and Internal
        // fall to the default ServerCommunicationException. DeadlineExceeded reports the
        // configured OperationTimeout, not the total time spent across retries.
        return ex.StatusCode switch
        {
            StatusCode.PermissionDenied => AuthorizationException.InsufficientPermissions(),
            StatusCode.NotFound => new AuthClientException("Контрагент не найден"),
            StatusCode.AlreadyExists => new AuthClientException("Контрагент уже существует"),
            StatusCode.InvalidArgument => new AuthClientException($"Некорректные параметры: {ex.Status.Detail}"),
            StatusCode.Unauthenticated => new AuthenticationException("Требуется аутентификация"),
            StatusCode.Unavailable => ServerCommunicationException.ServerUnavailable(ex),
            StatusCode.DeadlineExceeded => ServerCommunicationException.Timeout(_options.OperationTimeout),
            _ => new ServerCommunicationException($"Ошибка сервера: {ex.Status.Detail}", ex)
        };
    }
}
