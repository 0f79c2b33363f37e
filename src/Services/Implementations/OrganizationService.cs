/*
 * Wraps a remote organization service behind client methods that return plain result objects. Each
 * public method logs the call, builds a gRPC request (null strings become empty strings), and
 * sends it through RetryHelper.ExecuteWithRetryAsync. Each attempt gets a deadline taken from the
 * options, and the caller's cancellation token is passed through. A reply with Success false comes
 * back as a failed result rather than an exception. An RpcException is turned into a typed client
 * exception by MapRpcException, and any other exception is wrapped in AuthClientException. The
 * only shared state is the four readonly dependencies set in the constructor, which every method
 * reads but none changes.
 */
using AuthServer.Contracts;
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Models.Common;
using AuthClient.Models.Organization;
using AuthClient.Models.Responses;
using AuthClient.Services.Interfaces;
using AuthClient.Helpers;
using AutoMapper;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TwoFactorAuthType = AuthClient.Models.Common.TwoFactorAuthType;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Service for managing organizations
/// </summary>
public class OrganizationService : IOrganizationService
{
	/// <summary>
	/// Generated gRPC stub that every public method calls; each call passes its own deadline and
	/// the caller's cancellation token rather than relying on defaults.
	/// </summary>
	private readonly AuthServer.Contracts.OrganizationService.OrganizationServiceClient _grpcClient;
	/// <summary>
	/// OperationTimeout sets the deadline of every attempt and is also reported in timeout
	/// exceptions; Retry is handed unchanged to RetryHelper on every call.
	/// </summary>
	private readonly AuthClientOptions _options;
	private readonly ILogger<OrganizationService> _logger;
	/// <summary>
	/// Turns organization DTOs from replies into OrganizationInfo; the user entries in
	/// GetOrganizationUsersAsync are copied by hand instead and do not pass through it.
	/// </summary>
	private readonly IMapper _mapper;

	/// <summary>
	/// Initializes a new instance of the OrganizationService class
	/// </summary>
	public OrganizationService(
		AuthServer.Contracts.OrganizationService.OrganizationServiceClient grpcClient,
		IOptions<AuthClientOptions> options,
		ILogger<OrganizationService> logger,
		IMapper mapper)
	{
		// Null checks run at construction, so a misconfigured container fails when the service is
		// resolved rather than on the first call.
		_grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
		// options?.Value makes both a null IOptions and a null Value throw ArgumentNullException
		// naming options; Value is read once here, so every later call uses this snapshot.
		_options = options?.Value ?? throw new ArgumentNullException(nameof(options));
		_logger = logger ?? throw new ArgumentNullException(nameof(logger));
		_mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
	}

	#region Organization Operations

	/// <summary>
	/// Creates a new organization
	/// </summary>
	public async Task<OrganizationResult> CreateOrganizationAsync(
		string code,
		string name,
		string? description,
		string? parentOrganizationId = null,
		bool twoFactorEnabled = false,
		TwoFactorAuthType twoFactorType = TwoFactorAuthType.Disabled,
		CancellationToken cancellationToken = default)
	{
		// The try covers logging, request building, the remote call and mapping, so a mapper
		// failure also ends up in the general catch as AuthClientException.
		try
		{
			_logger.LogInformation("Создание организации: {Code} - {Name}",
				code, name);

			// twoFactorEnabled and twoFactorType go out on the request. Null description and parent
			// are sent as empty strings because proto3 string fields cannot hold null.
			var request = new CreateOrganizationRequest
			{
				Code = code,
				Name = name,
				Description = description ?? string.Empty,
				ParentOrganizationId = parentOrganizationId ?? string.Empty,
				TwoFactorEnabled = twoFactorEnabled,
				TwoFactorType = ConvertToProtoTwoFactorAuthType(twoFactorType)
			};

			// The deadline is computed inside the lambda, so each retry attempt gets a fresh
			// OperationTimeout window rather than sharing one. Only Unavailable is retried, so a
			// create that timed out is not sent again.
			var response = await RetryHelper.ExecuteWithRetryAsync(
				async () => await _grpcClient.CreateOrganizationAsync(
					request,
					deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
					cancellationToken: cancellationToken),
				_options.Retry,
				RetryHelper.ShouldRetryNonIdempotentGrpcError,
				cancellationToken)
				.ConfigureAwait(false);

			// Success false is a refusal reported inside a normal reply; it returns a failed
			// result without Organization instead of throwing, so callers must check Success as
			// well as catch exceptions.
			if (!response.Success)
			{
				_logger.LogWarning("Создание организации не удалось: {Message}",
					response.Message);

				return new OrganizationResult
				{
					Success = false,
					Message = response.Message
				};
			}

			// Map DTO to OrganizationInfo
			var organization = response.Organization != null
				? _mapper.Map<OrganizationInfo>(response.Organization)
				: null;

			// organization can still be null when the server reports success without a DTO, and
			// the log then shows an empty id.
			_logger.LogInformation("Организация успешно создана: {OrganizationId}",
				organization?.Id);

			return new OrganizationResult
			{
				Success = true,
				Message = response.Message,
				Organization = organization
			};
		}
		catch (RpcException ex)
		{
			// Logged here before mapping, so the log keeps the original status code and detail
			// that some mapped exceptions drop.
			_logger.LogError(ex, "gRPC ошибка при создании организации");
			// MapRpcException returns the exception and it is thrown here; since it is thrown
			// inside a catch clause, the following catch (Exception) does not see it and it is not
			// wrapped a second time.
			throw MapRpcException(ex);
		}
		catch (Exception ex)
		{
			// Any non-gRPC exception, including one from building the request or from the mapper,
			// is wrapped with the original kept as the inner exception.
			_logger.LogError(ex, "Неожиданная ошибка при создании организации");
			throw new AuthClientException("Ошибка создания организации", ex);
		}
	}

	/// <summary>
	/// Gets information about an organization
	/// </summary>
	public async Task<OrganizationResult> GetOrganizationAsync(
		string organizationId,
		CancellationToken cancellationToken = default)
	{
		try
		{
			_logger.LogInformation("Получение организации: {OrganizationId}", organizationId);

			var request = new GetOrganizationRequest
			{
				OrganizationId = organizationId
			};

			// Get, update, activate, deactivate, list, child listing, set-parent and user listing
			// pass the local ShouldRetryGrpcError, so timeouts and internal errors are retried
			// too; only create and delete use the narrower RetryHelper predicate.
			var response = await RetryHelper.ExecuteWithRetryAsync(
				async () => await _grpcClient.GetOrganizationAsync(
					request,
					deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
					cancellationToken: cancellationToken),
				_options.Retry,
				ShouldRetryGrpcError,
				cancellationToken)
				.ConfigureAwait(false);

			// A refused read returns Success false with the server's message and Organization left
			// null.
			if (!response.Success)
			{
				_logger.LogWarning("Получение организации не удалось: {Message}",
					response.Message);

				return new OrganizationResult
				{
					Success = false,
					Message = response.Message
				};
			}

			// Map DTO to OrganizationInfo
			var organization = response.Organization != null
				? _mapper.Map<OrganizationInfo>(response.Organization)
				: null;

			// On success Organization is null only if the reply carried no DTO, so callers should
			// not treat Success as a promise of a non-null Organization.
			return new OrganizationResult
			{
				Success = true,
				Message = response.Message,
				Organization = organization
			};
		}
		catch (RpcException ex)
		{
			_logger.LogError(ex, "gRPC ошибка при получении организации");
			throw MapRpcException(ex);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Неожиданная ошибка при получении организации");
			throw new AuthClientException("Ошибка получения организации", ex);
		}
	}

	/// <summary>
	/// Updates an organization
	/// </summary>
	public async Task<OrganizationResult> UpdateOrganizationAsync(
		string organizationId,
		string code,
		string name,
		string? description,
		bool? twoFactorEnabled = null,
		TwoFactorAuthType? twoFactorType = null,
		CancellationToken cancellationToken = default)
	{
		try
		{
			_logger.LogInformation("Обновление организации: {OrganizationId}",
				organizationId);

			// A null twoFactorEnabled or twoFactorType leaves its optional field unset, so the
			// server keeps the organization's current 2FA setting.
			var request = new UpdateOrganizationRequest
			{
				OrganizationId = organizationId,
				Code = code,
				Name = name,
				Description = description ?? string.Empty
			};
			// Assigning the optional field marks it present even for false, so passing false
			// explicitly turns 2FA off instead of being read as unset.
			if (twoFactorEnabled.HasValue) request.TwoFactorEnabled = twoFactorEnabled.Value;
			// Example: TwoFactorAuthType.OneTime is converted to the contract value Onetime before
			// it is set.
			if (twoFactorType.HasValue) request.TwoFactorType = ConvertToProtoTwoFactorAuthType(twoFactorType.Value);

			// Update is retried with ShouldRetryGrpcError, which includes DeadlineExceeded, so an
			// update whose reply timed out can be sent again with the same values.
			var response = await RetryHelper.ExecuteWithRetryAsync(
				async () => await _grpcClient.UpdateOrganizationAsync(
					request,
					deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
					cancellationToken: cancellationToken),
				_options.Retry,
				ShouldRetryGrpcError,
				cancellationToken)
				.ConfigureAwait(false);

			if (!response.Success)
			{
				_logger.LogWarning("Обновление организации не удалось: {Message}",
					response.Message);

				return new OrganizationResult
				{
					Success = false,
					Message = response.Message
				};
			}

			// Map DTO to OrganizationInfo
			var organization = response.Organization != null
				? _mapper.Map<OrganizationInfo>(response.Organization)
				: null;

			// Logs the argument id rather than the returned DTO's id, so this line does not depend
			// on the reply carrying an organization.
			_logger.LogInformation("Организация успешно обновлена: {OrganizationId}",
				organizationId);

			return new OrganizationResult
			{
				Success = true,
				Message = response.Message,
				Organization = organization
			};
		}
		catch (RpcException ex)
		{
			_logger.LogError(ex, "gRPC ошибка при обновлении организации");
			throw MapRpcException(ex);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Неожиданная ошибка при обновлении организации");
			throw new AuthClientException("Ошибка обновления организации", ex);
		}
	}

	/// <summary>
	/// Deactivates an organization
	/// </summary>
	public async Task<OperationResult> DeactivateOrganizationAsync(
		string organizationId,
		CancellationToken cancellationToken = default)
	{
		try
		{
			_logger.LogInformation("Деактивация организации: {OrganizationId}",
				organizationId);

			var request = new DeactivateOrganizationRequest
			{
				OrganizationId = organizationId
			};

			var response = await RetryHelper.ExecuteWithRetryAsync(
				async () => await _grpcClient.DeactivateOrganizationAsync(
					request,
					deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
					cancellationToken: cancellationToken),
				_options.Retry,
				ShouldRetryGrpcError,
				cancellationToken)
				.ConfigureAwait(false);

			// Deactivate, activate, delete and set-parent all return the server's Success and
			// Message as they are; a refusal is logged as a warning and not thrown.
			if (!response.Success)
			{
				_logger.LogWarning("Деактивация организации не удалась: {Message}",
					response.Message);
			}
			else
			{
				_logger.LogInformation("Организация успешно деактивирована: {OrganizationId}",
					organizationId);
			}

			// OperationResult holds only Success and Message, so no organization data comes back
			// from this call.
			return new OperationResult
			{
				Success = response.Success,
				Message = response.Message
			};
		}
		catch (RpcException ex)
		{
			_logger.LogError(ex, "gRPC ошибка при деактивации организации");
			throw MapRpcException(ex);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Неожиданная ошибка при деактивации организации");
			throw new AuthClientException("Ошибка деактивации организации", ex);
		}
	}

	/// <summary>
	/// Activates an organization
	/// </summary>
	public async Task<OperationResult> ActivateOrganizationAsync(
		string organizationId,
		CancellationToken cancellationToken = default)
	{
		try
		{
			_logger.LogInformation("Активация организации: {OrganizationId}",
				organizationId);

			var request = new ActivateOrganizationRequest
			{
				OrganizationId = organizationId
			};

			var response = await RetryHelper.ExecuteWithRetryAsync(
				async () => await _grpcClient.ActivateOrganizationAsync(
					request,
					deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
					cancellationToken: cancellationToken),
				_options.Retry,
				ShouldRetryGrpcError,
				cancellationToken)
				.ConfigureAwait(false);

			if (!response.Success)
			{
				_logger.LogWarning("Активация организации не удалась: {Message}",
					response.Message);
			}
			else
			{
				_logger.LogInformation("Организация успешно активирована: {OrganizationId}",
					organizationId);
			}

			return new OperationResult
			{
				Success = response.Success,
				Message = response.Message
			};
		}
		catch (RpcException ex)
		{
			_logger.LogError(ex, "gRPC ошибка при активации организации");
			throw MapRpcException(ex);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Неожиданная ошибка при активации организации");
			throw new AuthClientException("Ошибка активации организации", ex);
		}
	}

	/// <summary>
	/// Deletes an organization
	/// </summary>
	public async Task<OperationResult> DeleteOrganizationAsync(
		string organizationId,
		bool forceDelete = false,
		CancellationToken cancellationToken = default)
	{
		try
		{
			_logger.LogInformation("Удаление организации: {OrganizationId}, forceDelete={ForceDelete}",
				organizationId, forceDelete);

			// forceDelete is sent as given, and its meaning is decided by the server.
			var request = new DeleteOrganizationRequest
			{
				OrganizationId = organizationId,
				ForceDelete = forceDelete
			};

			// Delete uses the same non-idempotent predicate as create, not ShouldRetryGrpcError.
			var response = await RetryHelper.ExecuteWithRetryAsync(
				async () => await _grpcClient.DeleteOrganizationAsync(
					request,
					deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
					cancellationToken: cancellationToken),
				_options.Retry,
				RetryHelper.ShouldRetryNonIdempotentGrpcError,
				cancellationToken)
				.ConfigureAwait(false);

			if (!response.Success)
			{
				_logger.LogWarning("Удаление организации не удалось: {Message}",
					response.Message);
			}
			else
			{
				// The user and child organization counts from the reply appear only in this log;
				// the returned OperationResult does not carry them.
				_logger.LogInformation("Организация успешно удалена: {OrganizationId}, переназначено пользователей: {UsersCount}, дочерних организаций: {ChildOrgsCount}",
					organizationId, response.DeletedUsersCount, response.DeletedChildOrgsCount);
			}

			return new OperationResult
			{
				Success = response.Success,
				Message = response.Message
			};
		}
		catch (RpcException ex)
		{
			_logger.LogError(ex, "gRPC ошибка при удалении организации");
			throw MapRpcException(ex);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Неожиданная ошибка при удалении организации");
			throw new AuthClientException("Ошибка удаления организации", ex);
		}
	}

	#endregion

	#region Query Operations

	/// <summary>
	/// Gets list of organizations with pagination
	/// </summary>
	public async Task<OrganizationsListResult> ListOrganizationsAsync(
		int page = 1,
		int pageSize = 50,
		string? parentOrganizationId = null,
		bool includeInactive = false,
		CancellationToken cancellationToken = default)
	{
		try
		{
			_logger.LogInformation(
				"Получение списка организаций: page={Page}, pageSize={PageSize}, parentOrgId={ParentOrgId}, includeInactive={IncludeInactive}",
				page, pageSize, parentOrganizationId, includeInactive);

			// page and pageSize are sent without checks and echoed into the result as given. For
			// example, page 0 is sent as 0 and comes back as Page 0, whatever the server applied.
			var request = new ListOrganizationsRequest
			{
				Page = page,
				PageSize = pageSize,
				ParentOrganizationId = parentOrganizationId ?? string.Empty,
				IncludeInactive = includeInactive
			};

			var response = await RetryHelper.ExecuteWithRetryAsync(
				async () => await _grpcClient.ListOrganizationsAsync(
					request,
					deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
					cancellationToken: cancellationToken),
				_options.Retry,
				ShouldRetryGrpcError,
				cancellationToken)
				.ConfigureAwait(false);

			// Every DTO in the reply is passed through the mapper; an empty reply gives an empty
			// list while TotalCount still comes from the server.
			var organizations = response.Organizations
				.Select(o => _mapper.Map<OrganizationInfo>(o))
				.ToList();

			_logger.LogInformation("Получено {Count} организаций из {TotalCount}",
				organizations.Count, response.TotalCount);

			// The message is a fixed English text, not the server's message as in the other
			// methods.
			return new OrganizationsListResult
			{
				Success = true,
				Message = $"Organizations retrieved successfully",
				Organizations = organizations,
				TotalCount = response.TotalCount,
				Page = page,
				PageSize = pageSize
			};
		}
		catch (RpcException ex)
		{
			_logger.LogError(ex, "gRPC ошибка при получении списка организаций");
			throw MapRpcException(ex);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Неожиданная ошибка при получении списка организаций");
			throw new AuthClientException("Ошибка получения списка организаций", ex);
		}
	}

	/// <summary>
	/// Gets child organizations for a given parent
	/// </summary>
	public async Task<OrganizationsListResult> GetChildOrganizationsAsync(
		string parentOrganizationId,
		bool includeAllLevels = false,
		CancellationToken cancellationToken = default)
	{
		try
		{
			_logger.LogInformation(
				"Получение дочерних организаций: parentId={ParentId}, includeAllLevels={IncludeAllLevels}",
				parentOrganizationId, includeAllLevels);

			// includeAllLevels is passed to the server, which decides how deep the listing goes;
			// the client does no tree walking itself.
			var request = new GetChildOrganizationsRequest
			{
				ParentOrganizationId = parentOrganizationId,
				IncludeAllLevels = includeAllLevels
			};

			var response = await RetryHelper.ExecuteWithRetryAsync(
				async () => await _grpcClient.GetChildOrganizationsAsync(
					request,
					deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
					cancellationToken: cancellationToken),
				_options.Retry,
				ShouldRetryGrpcError,
				cancellationToken)
				.ConfigureAwait(false);

			// A refused child listing returns Success false with Organizations left at its default
			// and no count.
			if (!response.Success)
			{
				_logger.LogWarning("Получение дочерних организаций не удалось: {Message}",
					response.Message);

				return new OrganizationsListResult
				{
					Success = false,
					Message = response.Message
				};
			}

			var organizations = response.Organizations
				.Select(o => _mapper.Map<OrganizationInfo>(o))
				.ToList();

			_logger.LogInformation("Получено {Count} дочерних организаций",
				organizations.Count);

			// TotalCount is just the size of this reply, because the request has no paging; Page
			// and PageSize keep their defaults. For example, 7 children returned gives TotalCount
			// 7.
			return new OrganizationsListResult
			{
				Success = true,
				Message = response.Message,
				Organizations = organizations,
				TotalCount = organizations.Count
				// No pagination for this method, so keep all fields default
			};
		}
		catch (RpcException ex)
		{
			_logger.LogError(ex, "gRPC ошибка при получении дочерних организаций");
			throw MapRpcException(ex);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Неожиданная ошибка при получении дочерних организаций");
			throw new AuthClientException("Ошибка получения дочерних организаций", ex);
		}
	}

	/// <summary>
	/// Sets parent organization for an organization
	/// </summary>
	public async Task<OperationResult> SetParentOrganizationAsync(
		string organizationId,
		string? parentOrganizationId,
		CancellationToken cancellationToken = default)
	{
		try
		{
			_logger.LogInformation(
				"Установка родительской организации: orgId={OrgId}, parentId={ParentId}",
				organizationId, parentOrganizationId);

			// A null parent goes out as an empty string, so the server gets the same request for
			// null and for an empty id.
			var request = new SetParentOrganizationRequest
			{
				OrganizationId = organizationId,
				ParentOrganizationId = parentOrganizationId ?? string.Empty
			};

			var response = await RetryHelper.ExecuteWithRetryAsync(
				async () => await _grpcClient.SetParentOrganizationAsync(
					request,
					deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
					cancellationToken: cancellationToken),
				_options.Retry,
				ShouldRetryGrpcError,
				cancellationToken)
				.ConfigureAwait(false);

			if (!response.Success)
			{
				_logger.LogWarning("Установка родительской организации не удалась: {Message}",
					response.Message);
			}
			else
			{
				_logger.LogInformation("Родительская организация успешно установлена");
			}

			return new OperationResult
			{
				Success = response.Success,
				Message = response.Message
			};
		}
		catch (RpcException ex)
		{
			_logger.LogError(ex, "gRPC ошибка при установке родительской организации");
			throw MapRpcException(ex);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Неожиданная ошибка при установке родительской организации");
			throw new AuthClientException("Ошибка установки родительской организации", ex);
		}
	}

	/// <summary>
	/// Gets users in an organization
	/// </summary>
	public async Task<OrganizationUsersResult> GetOrganizationUsersAsync(
		string organizationId,
		int page = 1,
		int pageSize = 50,
		bool includeChildOrganizations = false,
		CancellationToken cancellationToken = default)
	{
		try
		{
			_logger.LogInformation(
				"Получение пользователей организации: {OrganizationId}, page={Page}, includeChildren={IncludeChildren}",
				organizationId, page, includeChildOrganizations);

			// Unlike ListOrganizationsAsync, this request is always scoped to one organization;
			// includeChildOrganizations widens it on the server side.
			var request = new GetOrganizationUsersRequest
			{
				OrganizationId = organizationId,
				Page = page,
				PageSize = pageSize,
				IncludeChildOrganizations = includeChildOrganizations
			};

			var response = await RetryHelper.ExecuteWithRetryAsync(
				async () => await _grpcClient.GetOrganizationUsersAsync(
					request,
					deadline: DateTime.UtcNow.Add(_options.OperationTimeout),
					cancellationToken: cancellationToken),
				_options.Retry,
				ShouldRetryGrpcError,
				cancellationToken)
				.ConfigureAwait(false);

			// A refused user listing returns Success false with Users, TotalCount and paging left
			// at their defaults.
			if (!response.Success)
			{
				_logger.LogWarning("Получение пользователей организации не удалось: {Message}",
					response.Message);

				return new OrganizationUsersResult
				{
					Success = false,
					Message = response.Message
				};
			}

			// Map OrganizationUserDto to AuthClient.Models.Auth.UserInfo
			// Note: OrganizationUserDto contains only basic user info, not roles
			var users = response.Users
				.Select(u => new AuthClient.Models.Auth.UserInfo
				{
					Id = u.UserId,
					Username = u.Username,
					Email = u.Email,
					IsActive = u.IsActive
					// Roles not available in OrganizationUserDto, only UserRolesResponse has roles
				})
				.ToList();

			// users.Count is the size of this page, while response.TotalCount is the server's
			// total across all pages. For example, page 2 of 50 out of 120 logs 50 of 120.
			_logger.LogInformation("Получено {Count} пользователей из {TotalCount}",
				users.Count, response.TotalCount);

			// Page and PageSize echo the caller's arguments, not values read from the reply.
			return new OrganizationUsersResult
			{
				Success = true,
				Message = response.Message,
				Users = users,
				TotalCount = response.TotalCount,
				Page = page,
				PageSize = pageSize
			};
		}
		catch (RpcException ex)
		{
			_logger.LogError(ex, "gRPC ошибка при получении пользователей организации");
			throw MapRpcException(ex);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Неожиданная ошибка при получении пользователей организации");
			throw new AuthClientException("Ошибка получения пользователей организации", ex);
		}
	}

	#endregion

	#region Helper Methods

	/// <summary>
	/// The client and contract enums are separate types with different member spellings (OneTime
	/// versus Onetime), so each is mapped by hand. Any value outside the four named members, for
	/// example (TwoFactorAuthType)99, becomes Disabled rather than failing.
	/// </summary>
	private AuthServer.Contracts.TwoFactorAuthType ConvertToProtoTwoFactorAuthType(TwoFactorAuthType type)
	{
		return type switch
		{
			TwoFactorAuthType.Disabled => AuthServer.Contracts.TwoFactorAuthType.Disabled,
			TwoFactorAuthType.Always => AuthServer.Contracts.TwoFactorAuthType.Always,
			TwoFactorAuthType.OneTime => AuthServer.Contracts.TwoFactorAuthType.Onetime,
			TwoFactorAuthType.Periodic => AuthServer.Contracts.TwoFactorAuthType.Periodic,
			_ => AuthServer.Contracts.TwoFactorAuthType.Disabled
		};
	}

	/// <summary>
	/// Determines if a gRPC error should be retried
	/// </summary>
	private bool ShouldRetryGrpcError(Exception exception)
	{
		// The five codes listed are treated as temporary. Create and delete use
		// RetryHelper.ShouldRetryNonIdempotentGrpcError instead, so a server that applied the
		// change and then failed does not see it again.
		if (exception is RpcException rpcEx)
		{
			// For an RpcException only the status code decides. Cancelled, NotFound,
			// InvalidArgument, PermissionDenied and every other code give false, so this predicate
			// does not retry them. Exceptions that are not RpcException are handed to
			// RetryHelper.IsTransientError instead.
			return rpcEx.StatusCode switch
			{
				Grpc.Core.StatusCode.Unavailable => true, // Server unavailable - retry
				Grpc.Core.StatusCode.DeadlineExceeded => true, // Timeout - retry
				Grpc.Core.StatusCode.Internal => true, // Internal server error - retry
				Grpc.Core.StatusCode.Aborted => true, // Transaction aborted - retry
				Grpc.Core.StatusCode.ResourceExhausted => true, // Rate limit - retry with backoff
				_ => false
			};
		}

		// Check for transient errors using RetryHelper
		return RetryHelper.IsTransientError(exception);
	}

	/// <summary>
	/// Maps gRPC RpcException to appropriate AuthClientException
	/// </summary>
	private Exception MapRpcException(RpcException ex)
	{
		// Returns rather than throws so each caller throws at its own catch site. Only the
		// Unavailable branch and the default branch keep the RpcException as the inner exception.
		// InvalidArgument and the default branch copy Status.Detail into the message. For example,
		// Internal with detail "db" becomes a ServerCommunicationException reading "Ошибка
		// сервера: db" that wraps the original.
		return ex.StatusCode switch
		{
			Grpc.Core.StatusCode.Unauthenticated =>
				new AuthenticationException("Требуется аутентификация"),

			Grpc.Core.StatusCode.PermissionDenied =>
				AuthorizationException.InsufficientPermissions(),

			Grpc.Core.StatusCode.NotFound =>
				new AuthClientException("Организация не найдена"),

			Grpc.Core.StatusCode.AlreadyExists =>
				new AuthClientException("Организация уже существует"),

			Grpc.Core.StatusCode.InvalidArgument =>
				new AuthClientException($"Некорректные параметры: {ex.Status.Detail}"),

			Grpc.Core.StatusCode.Unavailable =>
				ServerCommunicationException.ServerUnavailable(ex),

			Grpc.Core.StatusCode.DeadlineExceeded =>
				ServerCommunicationException.Timeout(_options.OperationTimeout),

			_ => new ServerCommunicationException($"Ошибка сервера: {ex.Status.Detail}", ex)
		};
	}

	#endregion
}
