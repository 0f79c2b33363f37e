// Stand-in for the authorization server: SystemRoleService, in memory. System roles live in
// Store.Roles (is_system = true, no service); their code and 2FA settings in Store.RoleDetails,
// their permissions in Store.RolePermissions and their services in Store.SystemRoleServices.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class SystemRoleServiceImpl : SystemRoleService.SystemRoleServiceBase
{
    private readonly Store _store;

    public SystemRoleServiceImpl(Store store)
    {
        _store = store;
    }

    /// <summary>The code is unique among system roles; every existing permission in permission_ids is linked.</summary>
    public override Task<CreateSystemRoleResponse> CreateSystemRole(CreateSystemRoleRequest request, ServerCallContext context)
    {
        if (FindByCode(request.Code) != null)
        {
            return Task.FromResult(new CreateSystemRoleResponse { Success = false, Message = $"System role '{request.Code}' already exists" });
        }

        var role = _store.AddRole(request.Name, request.Description, "", new RoleDetails
        {
            Kind = RoleKind.System,
            Code = request.Code,
            TwoFactorEnabled = request.TwoFactorEnabled,
            TwoFactorType = request.TwoFactorType,
            TwoFactorPeriodDays = request.TwoFactorPeriodDays
        });
        foreach (var permissionId in request.PermissionIds.Where(_store.Permissions.ContainsKey))
        {
            _store.RolePermissions.TryAdd((role.Id, permissionId), true);
        }
        return Task.FromResult(new CreateSystemRoleResponse { Success = true, Message = "System role created", Role = role });
    }

    public override Task<GetSystemRoleResponse> GetSystemRole(GetSystemRoleRequest request, ServerCallContext context)
    {
        var role = _store.FindRole(request.RoleId, RoleKind.System);
        return Task.FromResult(role == null
            ? new GetSystemRoleResponse { Success = false, Message = $"System role '{request.RoleId}' not found" }
            : new GetSystemRoleResponse { Success = true, Message = "System role found", Role = role });
    }

    public override Task<GetSystemRoleByCodeResponse> GetSystemRoleByCode(GetSystemRoleByCodeRequest request, ServerCallContext context)
    {
        var role = FindByCode(request.Code);
        return Task.FromResult(role == null
            ? new GetSystemRoleByCodeResponse { Success = false, Message = $"System role with code '{request.Code}' not found" }
            : new GetSystemRoleByCodeResponse { Success = true, Message = "System role found", Role = role });
    }

    /// <summary>An empty name or description keeps the stored one; the 2FA settings are set as sent.</summary>
    public override Task<UpdateSystemRoleResponse> UpdateSystemRole(UpdateSystemRoleRequest request, ServerCallContext context)
    {
        var role = _store.FindRole(request.RoleId, RoleKind.System);
        if (role == null)
        {
            return Task.FromResult(new UpdateSystemRoleResponse { Success = false, Message = $"System role '{request.RoleId}' not found" });
        }

        if (request.Name != "") role.Name = request.Name;
        if (request.Description != "") role.Description = request.Description;
        var details = _store.RoleDetails[role.Id];
        // A 2FA field left unset keeps the stored value.
        if (request.HasTwoFactorEnabled) details.TwoFactorEnabled = request.TwoFactorEnabled;
        if (request.HasTwoFactorType) details.TwoFactorType = request.TwoFactorType;
        if (request.HasTwoFactorPeriodDays) details.TwoFactorPeriodDays = request.TwoFactorPeriodDays;
        return Task.FromResult(new UpdateSystemRoleResponse { Success = true, Message = "System role updated", Role = role });
    }

    public override Task<ActivateSystemRoleResponse> ActivateSystemRole(ActivateSystemRoleRequest request, ServerCallContext context)
    {
        var found = _store.SetRoleActive(request.RoleId, RoleKind.System, true);
        return Task.FromResult(new ActivateSystemRoleResponse { Success = found, Message = found ? "System role activated" : $"System role '{request.RoleId}' not found" });
    }

    public override Task<DeactivateSystemRoleResponse> DeactivateSystemRole(DeactivateSystemRoleRequest request, ServerCallContext context)
    {
        var found = _store.SetRoleActive(request.RoleId, RoleKind.System, false);
        return Task.FromResult(new DeactivateSystemRoleResponse { Success = found, Message = found ? "System role deactivated" : $"System role '{request.RoleId}' not found" });
    }

    /// <summary>System roles, active and inactive; page is 1-based, total_count counts them all.</summary>
    public override Task<GetAllSystemRolesResponse> GetAllSystemRoles(GetAllSystemRolesRequest request, ServerCallContext context)
    {
        var matches = _store.Roles.Values.Where(r => _store.FindRole(r.Id, RoleKind.System) != null).InCreationOrder().ToList();
        var response = new GetAllSystemRolesResponse { TotalCount = matches.Count };
        response.Roles.AddRange(Store.Page(matches, request.Page, request.PageSize));
        return Task.FromResult(response);
    }

    public override Task<AssignPermissionToSystemRoleResponse> AssignPermissionToSystemRole(AssignPermissionToSystemRoleRequest request, ServerCallContext context)
    {
        var refusal = _store.LinkPermission(request.RoleId, request.PermissionId, RoleKind.System);
        return Task.FromResult(new AssignPermissionToSystemRoleResponse { Success = refusal == null, Message = refusal ?? "Permission assigned" });
    }

    public override Task<RemovePermissionFromSystemRoleResponse> RemovePermissionFromSystemRole(RemovePermissionFromSystemRoleRequest request, ServerCallContext context)
    {
        var removed = _store.FindRole(request.RoleId, RoleKind.System) != null
            && _store.RolePermissions.TryRemove((request.RoleId, request.PermissionId), out _);
        return Task.FromResult(new RemovePermissionFromSystemRoleResponse
        {
            Success = removed,
            Message = removed ? "Permission removed" : "The system role does not have this permission"
        });
    }

    /// <summary>The response has no success flag: an unknown role is NotFound.</summary>
    public override Task<GetSystemRolePermissionsResponse> GetSystemRolePermissions(GetSystemRolePermissionsRequest request, ServerCallContext context)
    {
        if (_store.FindRole(request.RoleId, RoleKind.System) == null)
        {
            throw new RpcException(new Status(StatusCode.NotFound, $"System role '{request.RoleId}' not found"));
        }

        var response = new GetSystemRolePermissionsResponse();
        response.Permissions.AddRange(_store.PermissionsOfRole(request.RoleId));
        return Task.FromResult(response);
    }

    public override Task<AssignSystemRoleToServiceResponse> AssignSystemRoleToService(AssignSystemRoleToServiceRequest request, ServerCallContext context)
    {
        var refusal = _store.FindRole(request.RoleId, RoleKind.System) == null ? $"System role '{request.RoleId}' not found"
            : !_store.SystemRoleServices.TryAdd((request.RoleId, request.ServiceId), true) ? "The system role is already assigned to this service"
            : null;
        return Task.FromResult(new AssignSystemRoleToServiceResponse { Success = refusal == null, Message = refusal ?? "System role assigned to the service" });
    }

    public override Task<RemoveSystemRoleFromServiceResponse> RemoveSystemRoleFromService(RemoveSystemRoleFromServiceRequest request, ServerCallContext context)
    {
        var removed = _store.SystemRoleServices.TryRemove((request.RoleId, request.ServiceId), out _);
        return Task.FromResult(new RemoveSystemRoleFromServiceResponse
        {
            Success = removed,
            Message = removed ? "System role removed from the service" : "The system role is not assigned to this service"
        });
    }

    private RoleDto? FindByCode(string code) =>
        _store.Roles.Values.FirstOrDefault(r => _store.RoleDetails.TryGetValue(r.Id, out var d) && d.Kind == RoleKind.System && d.Code == code);
}
