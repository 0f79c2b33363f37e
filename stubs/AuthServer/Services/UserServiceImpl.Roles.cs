// Stand-in for the authorization server: UserService role assignments (UserRoleService), in
// memory. Assignments are Store.UserRoles, scoped to a service and (empty for none) an organization.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public partial class UserServiceImpl
{
    public override Task<AssignRoleResponse> AssignRoleToUser(AssignRoleRequest request, ServerCallContext context)
    {
        var refusal = !_store.Users.ContainsKey(request.UserId) ? $"User '{request.UserId}' not found"
            : !_store.Roles.ContainsKey(request.RoleId) ? $"Role '{request.RoleId}' not found"
            : !_store.UserRoles.TryAdd(new UserRole(request.UserId, request.RoleId, request.ServiceId, request.OrganizationId), true)
                ? "The role is already assigned to the user"
            : null;
        return Task.FromResult(new AssignRoleResponse { Success = refusal == null, Message = refusal ?? "Role assigned" });
    }

    public override Task<RemoveRoleResponse> RemoveRoleFromUser(RemoveRoleRequest request, ServerCallContext context)
    {
        var removed = _store.UserRoles.TryRemove(new UserRole(request.UserId, request.RoleId, request.ServiceId, request.OrganizationId), out _);
        return Task.FromResult(new RemoveRoleResponse
        {
            Success = removed,
            Message = removed ? "Role removed" : "The user does not have this role"
        });
    }

    /// <summary>The user's assignments, for service_id and organization_id when not empty.</summary>
    public override Task<GetUserRolesResponse> GetUserRoles(GetUserRolesRequest request, ServerCallContext context)
    {
        if (!_store.Users.ContainsKey(request.UserId))
        {
            return Task.FromResult(new GetUserRolesResponse { Success = false, Message = $"User '{request.UserId}' not found" });
        }

        var response = new GetUserRolesResponse { Success = true, Message = "Roles found" };
        foreach (var assignment in _store.RolesOf(request.UserId, request.ServiceId, request.OrganizationId))
        {
            if (_store.Roles.TryGetValue(assignment.RoleId, out var role))
            {
                response.Roles.Add(new ExtendedRoleDto { Id = role.Id, Name = role.Name, Description = role.Description, ServiceId = assignment.ServiceId });
            }
        }
        return Task.FromResult(response);
    }

    /// <summary>
    /// Users holding role_id, for service_id and organization_id when not empty; inactive users
    /// only with include_inactive. page is 1-based; total_count counts all matches.
    /// </summary>
    public override Task<GetUsersByRoleResponse> GetUsersByRole(GetUsersByRoleRequest request, ServerCallContext context)
    {
        if (!_store.Roles.ContainsKey(request.RoleId))
        {
            return Task.FromResult(new GetUsersByRoleResponse { Success = false, Message = $"Role '{request.RoleId}' not found" });
        }

        var matches = _store.UserRoles.Keys
            .Where(a => a.RoleId == request.RoleId
                && (request.ServiceId == "" || a.ServiceId == request.ServiceId)
                && (request.OrganizationId == "" || a.OrganizationId == request.OrganizationId))
            .Select(a => _store.Users.GetValueOrDefault(a.UserId))
            .OfType<UserDto>()
            .Where(u => u.IsActive || request.IncludeInactive)
            .DistinctBy(u => u.Id)
            .OrderBy(u => u.Username, StringComparer.Ordinal)
            .ToList();
        var response = new GetUsersByRoleResponse { Success = true, Message = "Users found", TotalCount = matches.Count };
        response.Users.AddRange(Store.Page(matches, request.Page, request.PageSize));
        return Task.FromResult(response);
    }
}
