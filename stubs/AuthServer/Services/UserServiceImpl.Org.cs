// Stand-in for the authorization server: the UserService RPCs of organization memberships and a
// user's access to services (UserOrganizationService), in memory. Memberships live in
// Store.Memberships; access is computed from the user's roles (Store.UserRoles) and active
// assignments (Store.UserAssignments).
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public partial class UserServiceImpl
{
    public override Task<AddUserToOrganizationResponse> AddUserToOrganization(AddUserToOrganizationRequest request, ServerCallContext context)
    {
        if (!_store.Users.ContainsKey(request.UserId) || !_store.Organizations.ContainsKey(request.OrganizationId))
        {
            return Task.FromResult(new AddUserToOrganizationResponse { Success = false, Message = "User or organization not found" });
        }

        // The user's first organization becomes the primary one.
        var isPrimary = !_store.Memberships.Keys.Any(m => m.UserId == request.UserId);
        if (!_store.Memberships.TryAdd((request.UserId, request.OrganizationId), isPrimary))
        {
            return Task.FromResult(new AddUserToOrganizationResponse { Success = false, Message = "User is already a member of the organization" });
        }
        return Task.FromResult(new AddUserToOrganizationResponse { Success = true, Message = "User added to the organization" });
    }

    public override Task<RemoveUserFromOrganizationResponse> RemoveUserFromOrganization(RemoveUserFromOrganizationRequest request, ServerCallContext context)
    {
        return Task.FromResult(_store.Memberships.TryRemove((request.UserId, request.OrganizationId), out _)
            ? new RemoveUserFromOrganizationResponse { Success = true, Message = "User removed from the organization" }
            : new RemoveUserFromOrganizationResponse { Success = false, Message = "User is not a member of the organization" });
    }

    public override Task<GetUserOrganizationsResponse> GetUserOrganizations(GetUserOrganizationsRequest request, ServerCallContext context)
    {
        if (!_store.Users.ContainsKey(request.UserId))
        {
            return Task.FromResult(new GetUserOrganizationsResponse { Success = false, Message = "User not found" });
        }

        var response = new GetUserOrganizationsResponse { Success = true, Message = "User organizations listed" };
        response.Organizations.AddRange(_store.Memberships.Keys.Where(m => m.UserId == request.UserId)
            .Select(m => _store.Organizations.GetValueOrDefault(m.OrganizationId)).OfType<OrganizationDto>()
            .OrderBy(o => o.Name).ThenBy(o => o.Code)
            .Select(o => o.Clone()));
        return Task.FromResult(response);
    }

    public override Task<SetUserPrimaryOrganizationResponse> SetUserPrimaryOrganization(SetUserPrimaryOrganizationRequest request, ServerCallContext context)
    {
        if (!_store.Memberships.ContainsKey((request.UserId, request.OrganizationId)))
        {
            return Task.FromResult(new SetUserPrimaryOrganizationResponse { Success = false, Message = "User is not a member of the organization" });
        }

        foreach (var membership in _store.Memberships.Keys.Where(m => m.UserId == request.UserId).ToList())
        {
            _store.Memberships[membership] = membership.OrganizationId == request.OrganizationId;
        }
        return Task.FromResult(new SetUserPrimaryOrganizationResponse { Success = true, Message = "Primary organization set" });
    }

    public override Task<GetUserServiceAccessResponse> GetUserServiceAccess(GetUserServiceAccessRequest request, ServerCallContext context)
    {
        if (!_store.Users.ContainsKey(request.UserId))
        {
            return Task.FromResult(new GetUserServiceAccessResponse { Success = false, Message = "User not found" });
        }

        // (service, organization, role) triples: the roles the user holds and the roles of the
        // user's active assignments that name a service.
        var grants = _store.RolesOf(request.UserId, request.ServiceId, request.OrganizationId)
            .Select(r => (r.ServiceId, r.OrganizationId, r.RoleId))
            .Concat(_store.UserAssignments.Values
                .Where(a => a.UserId == request.UserId && a.IsActive && !a.IsArchived && a.ServiceId != ""
                    && (request.ServiceId == "" || a.ServiceId == request.ServiceId)
                    && (request.OrganizationId == "" || a.OrganizationId == request.OrganizationId))
                .Select(a => (a.ServiceId, a.OrganizationId, a.RoleId)))
            .ToList();

        var response = new GetUserServiceAccessResponse { Success = true, Message = "Service access listed" };
        foreach (var group in grants.GroupBy(g => (g.ServiceId, g.OrganizationId)).OrderBy(g => g.Key.ServiceId).ThenBy(g => g.Key.OrganizationId))
        {
            var (serviceId, organizationId) = group.Key;
            var service = _store.Services.GetValueOrDefault(serviceId);
            var roleIds = group.Select(g => g.RoleId).Where(id => !_store.Roles.TryGetValue(id, out var role) || role.IsActive).Distinct().ToList();
            var access = new UserServiceAccessDto
            {
                ServiceId = serviceId,
                ServiceName = service?.Name ?? serviceId,
                ServiceCode = service?.Code ?? serviceId,
                OrganizationId = organizationId,
                OrganizationName = _store.Organizations.GetValueOrDefault(organizationId)?.Name ?? "",
                IsPrimaryOrganization = _store.Memberships.GetValueOrDefault((request.UserId, organizationId))
            };
            access.Roles.AddRange(roleIds.Select(id => _store.Roles.TryGetValue(id, out var role)
                ? role.Clone()
                : new RoleDto { Id = id, Name = id, ServiceId = serviceId, IsActive = true }));
            access.Permissions.AddRange(_store.PermissionCodesOfRoles(roleIds).OrderBy(c => c));
            response.ServiceAccess.Add(access);
        }
        return Task.FromResult(response);
    }
}
