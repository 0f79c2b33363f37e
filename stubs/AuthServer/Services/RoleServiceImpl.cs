// Stand-in for the authorization server: RoleService, in memory. Service roles, permissions and
// the role -> permission links (Store.Roles, Store.Permissions, Store.RolePermissions).
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class RoleServiceImpl : RoleService.RoleServiceBase
{
    private readonly Store _store;

    public RoleServiceImpl(Store store)
    {
        _store = store;
    }

    // ---- Roles ----

    public override Task<CreateRoleResponse> CreateRole(CreateRoleRequest request, ServerCallContext context)
    {
        var role = _store.AddRole(request.Name, request.Description, request.ServiceId, new RoleDetails { Kind = RoleKind.Service });
        return Task.FromResult(new CreateRoleResponse { Success = true, Message = "Role created", Role = role });
    }

    public override Task<GetRoleResponse> GetRole(GetRoleRequest request, ServerCallContext context)
    {
        var role = _store.FindRole(request.RoleId, RoleKind.Service);
        return Task.FromResult(role == null
            ? new GetRoleResponse { Success = false, Message = $"Role '{request.RoleId}' not found" }
            : new GetRoleResponse { Success = true, Message = "Role found", Role = role });
    }

    /// <summary>An empty name or description keeps the stored one.</summary>
    public override Task<UpdateRoleResponse> UpdateRole(UpdateRoleRequest request, ServerCallContext context)
    {
        var role = _store.FindRole(request.RoleId, RoleKind.Service);
        if (role == null)
        {
            return Task.FromResult(new UpdateRoleResponse { Success = false, Message = $"Role '{request.RoleId}' not found" });
        }

        if (request.Name != "") role.Name = request.Name;
        if (request.Description != "") role.Description = request.Description;
        return Task.FromResult(new UpdateRoleResponse { Success = true, Message = "Role updated", Role = role });
    }

    /// <summary>Removes the role with its permission links and user assignments.</summary>
    public override Task<DeleteRoleResponse> DeleteRole(DeleteRoleRequest request, ServerCallContext context)
    {
        if (_store.FindRole(request.RoleId, RoleKind.Service) == null)
        {
            return Task.FromResult(new DeleteRoleResponse { Success = false, Message = $"Role '{request.RoleId}' not found" });
        }

        _store.Roles.TryRemove(request.RoleId, out _);
        _store.RoleDetails.TryRemove(request.RoleId, out _);
        foreach (var link in _store.RolePermissions.Keys.Where(l => l.RoleId == request.RoleId))
        {
            _store.RolePermissions.TryRemove(link, out _);
        }
        foreach (var assignment in _store.UserRoles.Keys.Where(a => a.RoleId == request.RoleId))
        {
            _store.UserRoles.TryRemove(assignment, out _);
        }
        return Task.FromResult(new DeleteRoleResponse { Success = true, Message = "Role deleted" });
    }

    public override Task<ActivateRoleResponse> ActivateRole(ActivateRoleRequest request, ServerCallContext context)
    {
        var found = _store.SetRoleActive(request.RoleId, RoleKind.Service, true);
        return Task.FromResult(new ActivateRoleResponse { Success = found, Message = found ? "Role activated" : $"Role '{request.RoleId}' not found" });
    }

    public override Task<DeactivateRoleResponse> DeactivateRole(DeactivateRoleRequest request, ServerCallContext context)
    {
        var found = _store.SetRoleActive(request.RoleId, RoleKind.Service, false);
        return Task.FromResult(new DeactivateRoleResponse { Success = found, Message = found ? "Role deactivated" : $"Role '{request.RoleId}' not found" });
    }

    /// <summary>Service roles, for service_id when not empty; page is 1-based, total_count counts all matches.</summary>
    public override Task<ListRolesResponse> ListRoles(ListRolesRequest request, ServerCallContext context)
    {
        var matches = _store.Roles.Values
            .Where(r => _store.FindRole(r.Id, RoleKind.Service) != null
                && (request.ServiceId == "" || r.ServiceId == request.ServiceId))
            .InCreationOrder().ToList();
        var response = new ListRolesResponse { TotalCount = matches.Count };
        response.Roles.AddRange(Store.Page(matches, request.Page, request.PageSize));
        return Task.FromResult(response);
    }

    // ---- Permissions ----

    /// <summary>A permission code is unique within its service.</summary>
    public override Task<CreatePermissionResponse> CreatePermission(CreatePermissionRequest request, ServerCallContext context)
    {
        if (_store.Permissions.Values.Any(p => p.Code == request.Code && p.ServiceId == request.ServiceId))
        {
            return Task.FromResult(new CreatePermissionResponse { Success = false, Message = $"Permission '{request.Code}' already exists" });
        }

        var permission = new PermissionDto
        {
            Id = Store.NewId(),
            Code = request.Code,
            Name = request.Name,
            Description = request.Description,
            ServiceId = request.ServiceId,
            CreateDate = Store.Now()
        };
        _store.Permissions[permission.Id] = permission;
        return Task.FromResult(new CreatePermissionResponse { Success = true, Message = "Permission created", Permission = permission });
    }

    public override Task<GetPermissionResponse> GetPermission(GetPermissionRequest request, ServerCallContext context)
    {
        var permission = _store.Permissions.GetValueOrDefault(request.PermissionId);
        return Task.FromResult(permission == null
            ? new GetPermissionResponse { Success = false, Message = $"Permission '{request.PermissionId}' not found" }
            : new GetPermissionResponse { Success = true, Message = "Permission found", Permission = permission });
    }

    /// <summary>Sets name and description (an empty one keeps the stored value); code and service stay.</summary>
    public override Task<UpdatePermissionResponse> UpdatePermission(UpdatePermissionRequest request, ServerCallContext context)
    {
        var permission = _store.Permissions.GetValueOrDefault(request.PermissionId);
        if (permission == null)
        {
            return Task.FromResult(new UpdatePermissionResponse { Success = false, Message = $"Permission '{request.PermissionId}' not found" });
        }

        if (request.Name != "") permission.Name = request.Name;
        if (request.Description != "") permission.Description = request.Description;
        return Task.FromResult(new UpdatePermissionResponse { Success = true, Message = "Permission updated", Permission = permission });
    }

    /// <summary>Removes the permission and its role links.</summary>
    public override Task<DeletePermissionResponse> DeletePermission(DeletePermissionRequest request, ServerCallContext context)
    {
        if (!_store.Permissions.TryRemove(request.PermissionId, out _))
        {
            return Task.FromResult(new DeletePermissionResponse { Success = false, Message = $"Permission '{request.PermissionId}' not found" });
        }

        foreach (var link in _store.RolePermissions.Keys.Where(l => l.PermissionId == request.PermissionId))
        {
            _store.RolePermissions.TryRemove(link, out _);
        }
        return Task.FromResult(new DeletePermissionResponse { Success = true, Message = "Permission deleted" });
    }

    /// <summary>Permissions, for service_id when not empty; page is 1-based, total_count counts all matches.</summary>
    public override Task<ListPermissionsResponse> ListPermissions(ListPermissionsRequest request, ServerCallContext context)
    {
        var matches = _store.Permissions.Values
            .Where(p => request.ServiceId == "" || p.ServiceId == request.ServiceId)
            .OrderBy(p => p.CreateDate).ThenBy(p => p.Id, StringComparer.Ordinal).ToList();
        var response = new ListPermissionsResponse { TotalCount = matches.Count };
        response.Permissions.AddRange(Store.Page(matches, request.Page, request.PageSize));
        return Task.FromResult(response);
    }

    // ---- Role <-> permission links (any kind of role) ----

    public override Task<AssignPermissionToRoleResponse> AssignPermissionToRole(AssignPermissionToRoleRequest request, ServerCallContext context)
    {
        var refusal = _store.LinkPermission(request.RoleId, request.PermissionId, kind: null);
        return Task.FromResult(new AssignPermissionToRoleResponse { Success = refusal == null, Message = refusal ?? "Permission assigned" });
    }

    public override Task<RemovePermissionFromRoleResponse> RemovePermissionFromRole(RemovePermissionFromRoleRequest request, ServerCallContext context)
    {
        var removed = _store.RolePermissions.TryRemove((request.RoleId, request.PermissionId), out _);
        return Task.FromResult(new RemovePermissionFromRoleResponse
        {
            Success = removed,
            Message = removed ? "Permission removed" : "The role does not have this permission"
        });
    }

    public override Task<GetRolePermissionsResponse> GetRolePermissions(GetRolePermissionsRequest request, ServerCallContext context)
    {
        if (!_store.Roles.ContainsKey(request.RoleId))
        {
            return Task.FromResult(new GetRolePermissionsResponse { Success = false, Message = $"Role '{request.RoleId}' not found" });
        }

        var response = new GetRolePermissionsResponse { Success = true, Message = "Permissions found" };
        response.Permissions.AddRange(_store.PermissionsOfRole(request.RoleId));
        return Task.FromResult(response);
    }
}
