// Stand-in for the authorization server: OrganizationRoleService, in memory. Organization roles
// live in Store.Roles (no service); their organization, code and 2FA settings in Store.RoleDetails.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class OrganizationRoleServiceImpl : OrganizationRoleService.OrganizationRoleServiceBase
{
    private readonly Store _store;

    public OrganizationRoleServiceImpl(Store store)
    {
        _store = store;
    }

    /// <summary>Stores the role for organization_id (empty: a role of every organization).</summary>
    public override Task<CreateGlobalOrganizationRoleResponse> CreateGlobalOrganizationRole(CreateGlobalOrganizationRoleRequest request, ServerCallContext context)
    {
        var role = _store.AddRole(request.Name, request.Description, "", new RoleDetails
        {
            Kind = RoleKind.Organization,
            Code = request.Code,
            OrganizationId = request.OrganizationId,
            TwoFactorEnabled = request.TwoFactorEnabled,
            TwoFactorType = request.TwoFactorType,
            TwoFactorPeriodDays = request.TwoFactorPeriodDays
        });
        return Task.FromResult(new CreateGlobalOrganizationRoleResponse { Success = true, Message = "Organization role created", Role = role });
    }

    public override Task<GetOrganizationRoleResponse> GetOrganizationRole(GetOrganizationRoleRequest request, ServerCallContext context)
    {
        var role = _store.FindRole(request.RoleId, RoleKind.Organization);
        return Task.FromResult(role == null
            ? new GetOrganizationRoleResponse { Success = false, Message = $"Organization role '{request.RoleId}' not found" }
            : new GetOrganizationRoleResponse { Success = true, Message = "Organization role found", Role = role });
    }

    /// <summary>An empty name or description keeps the stored one; the 2FA settings are set as sent.</summary>
    public override Task<UpdateOrganizationRoleResponse> UpdateOrganizationRole(UpdateOrganizationRoleRequest request, ServerCallContext context)
    {
        var role = _store.FindRole(request.RoleId, RoleKind.Organization);
        if (role == null)
        {
            return Task.FromResult(new UpdateOrganizationRoleResponse { Success = false, Message = $"Organization role '{request.RoleId}' not found" });
        }

        if (request.Name != "") role.Name = request.Name;
        if (request.Description != "") role.Description = request.Description;
        var details = _store.RoleDetails[role.Id];
        // A 2FA setting left unset keeps the stored one.
        if (request.HasTwoFactorEnabled) details.TwoFactorEnabled = request.TwoFactorEnabled;
        if (request.HasTwoFactorType) details.TwoFactorType = request.TwoFactorType;
        details.TwoFactorPeriodDays = request.TwoFactorPeriodDays;
        return Task.FromResult(new UpdateOrganizationRoleResponse { Success = true, Message = "Organization role updated", Role = role });
    }

    public override Task<ActivateOrganizationRoleResponse> ActivateOrganizationRole(ActivateOrganizationRoleRequest request, ServerCallContext context)
    {
        var found = _store.SetRoleActive(request.RoleId, RoleKind.Organization, true);
        return Task.FromResult(new ActivateOrganizationRoleResponse { Success = found, Message = found ? "Organization role activated" : $"Organization role '{request.RoleId}' not found" });
    }

    public override Task<DeactivateOrganizationRoleResponse> DeactivateOrganizationRole(DeactivateOrganizationRoleRequest request, ServerCallContext context)
    {
        var found = _store.SetRoleActive(request.RoleId, RoleKind.Organization, false);
        return Task.FromResult(new DeactivateOrganizationRoleResponse { Success = found, Message = found ? "Organization role deactivated" : $"Organization role '{request.RoleId}' not found" });
    }

    /// <summary>
    /// The roles of organization_id and those of every organization (all roles when it is empty);
    /// page is 1-based, total_count counts all matches.
    /// </summary>
    public override Task<GetOrganizationRolesResponse> GetOrganizationRoles(GetOrganizationRolesRequest request, ServerCallContext context)
    {
        var matches = _store.Roles.Values
            .Where(r => _store.RoleDetails.TryGetValue(r.Id, out var d) && d.Kind == RoleKind.Organization
                && (request.OrganizationId == "" || d.OrganizationId == "" || d.OrganizationId == request.OrganizationId))
            .InCreationOrder().ToList();
        var response = new GetOrganizationRolesResponse { TotalCount = matches.Count };
        response.Roles.AddRange(Store.Page(matches, request.Page, request.PageSize));
        return Task.FromResult(response);
    }
}
