// Stand-in for the authorization server: ServiceManagementService, in memory. Registered services
// live in Store.Services; their credentials, permissions, grants and usage in Store.Services.cs.
// User access is computed from the users, roles and role assignments in the shared store.
using AuthServer.Contracts;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace AuthServer.Services;

public class ServiceManagementServiceImpl : ServiceManagementService.ServiceManagementServiceBase
{
    private readonly Store _store;

    public ServiceManagementServiceImpl(Store store)
    {
        _store = store;
    }

    // ---- Registered services ----

    public override Task<RegisterServiceResponse> RegisterService(RegisterServiceRequest request, ServerCallContext context)
    {
        if (string.IsNullOrWhiteSpace(request.Code) || _store.Services.Values.Any(s => s.Code == request.Code))
        {
            return Task.FromResult(new RegisterServiceResponse { Success = false, Message = $"Service code '{request.Code}' is empty or taken" });
        }

        var service = new ServiceDto
        {
            Id = Store.NewId(),
            Code = request.Code,
            Name = request.Name,
            Description = request.Description,
            Status = ServiceStatus.Active
        };
        _store.Services[service.Id] = service;
        _store.ServiceCredentials[service.Id] = NewCredential();
        return Task.FromResult(new RegisterServiceResponse { Success = true, Message = "Service registered", Service = service });
    }

    public override Task<GetServiceResponse> GetService(GetServiceRequest request, ServerCallContext context)
    {
        return Task.FromResult(_store.Services.TryGetValue(request.ServiceId, out var service)
            ? new GetServiceResponse { Success = true, Message = "Service found", Service = service }
            : new GetServiceResponse { Success = false, Message = "Service not found" });
    }

    public override Task<UpdateServiceResponse> UpdateService(UpdateServiceRequest request, ServerCallContext context)
    {
        if (!_store.Services.TryGetValue(request.ServiceId, out var service))
        {
            return Task.FromResult(new UpdateServiceResponse { Success = false, Message = "Service not found" });
        }

        service.Name = request.Name;
        service.Description = request.Description;
        return Task.FromResult(new UpdateServiceResponse { Success = true, Message = "Service updated", Service = service });
    }

    public override Task<ActivateServiceResponse> ActivateService(ActivateServiceRequest request, ServerCallContext context)
    {
        var found = SetStatus(request.ServiceId, ServiceStatus.Active);
        return Task.FromResult(new ActivateServiceResponse { Success = found, Message = found ? "Service activated" : "Service not found" });
    }

    public override Task<DeactivateServiceResponse> DeactivateService(DeactivateServiceRequest request, ServerCallContext context)
    {
        var found = SetStatus(request.ServiceId, ServiceStatus.Inactive);
        return Task.FromResult(new DeactivateServiceResponse { Success = found, Message = found ? "Service deactivated" : "Service not found" });
    }

    public override Task<ListServicesResponse> ListServices(ListServicesRequest request, ServerCallContext context)
    {
        var all = _store.Services.Values.OrderBy(s => s.Code, StringComparer.Ordinal).ToList();
        var response = new ListServicesResponse { TotalCount = all.Count };
        response.Services.AddRange(Store.Page(all, request.Page, request.PageSize));
        return Task.FromResult(response);
    }

    public override Task<RegenerateCredentialsResponse> RegenerateCredentials(RegenerateCredentialsRequest request, ServerCallContext context)
    {
        if (!_store.Services.ContainsKey(request.ServiceId))
        {
            return Task.FromResult(new RegenerateCredentialsResponse { Success = false, Message = "Service not found" });
        }

        var credential = NewCredential();
        _store.ServiceCredentials[request.ServiceId] = credential;
        return Task.FromResult(new RegenerateCredentialsResponse
        {
            Success = true,
            Message = "Credentials regenerated",
            ApiKey = credential.ApiKey,
            ApiSecret = credential.ApiSecret
        });
    }

    // ---- Catalogue permissions of a service ----

    public override Task<AssignPermissionResponse> AssignPermissionToService(AssignPermissionRequest request, ServerCallContext context)
    {
        var error = !_store.Services.ContainsKey(request.ServiceId) ? "Service not found"
            : !_store.Permissions.ContainsKey(request.PermissionId) ? "Permission not found"
            : !_store.ServicePermissions.TryAdd((request.ServiceId, request.PermissionId), Store.Now()) ? "Permission already assigned"
            : null;
        return Task.FromResult(new AssignPermissionResponse { Success = error == null, Message = error ?? "Permission assigned" });
    }

    public override Task<RemovePermissionResponse> RemovePermissionFromService(RemovePermissionRequest request, ServerCallContext context)
    {
        var removed = _store.ServicePermissions.TryRemove((request.ServiceId, request.PermissionId), out _);
        return Task.FromResult(new RemovePermissionResponse { Success = removed, Message = removed ? "Permission removed" : "Permission is not assigned to the service" });
    }

    public override Task<GetServicePermissionsResponse> GetServicePermissions(GetServicePermissionsRequest request, ServerCallContext context)
    {
        if (!_store.Services.ContainsKey(request.ServiceId))
        {
            return Task.FromResult(new GetServicePermissionsResponse { Success = false, Message = "Service not found" });
        }

        var response = new GetServicePermissionsResponse { Success = true, Message = "Permissions found" };
        foreach (var (key, assignedAt) in _store.ServicePermissions.Where(p => p.Key.ServiceId == request.ServiceId))
        {
            if (!_store.Permissions.TryGetValue(key.PermissionId, out var permission))
            {
                continue;
            }

            response.Permissions.Add(new ServicePermissionDto
            {
                Id = permission.Id,
                Code = permission.Code,
                Name = permission.Name,
                Description = permission.Description,
                ServiceId = request.ServiceId,
                CreateDate = Timestamp.FromDateTimeOffset(DateTimeOffset.FromUnixTimeSeconds(assignedAt))
            });
        }
        return Task.FromResult(response);
    }

    // ---- Usage statistics ----

    public override Task<GetServiceUsageStatsResponse> GetServiceUsageStats(GetServiceUsageStatsRequest request, ServerCallContext context)
    {
        if (!_store.Services.ContainsKey(request.ServiceId))
        {
            return Task.FromResult(new GetServiceUsageStatsResponse { Success = false, Message = "Service not found" });
        }

        var usages = _store.ServiceUsages.Where(u => u.ServiceId == request.ServiceId
            && (request.StartDate == 0 || u.At >= request.StartDate)
            && (request.EndDate == 0 || u.At <= request.EndDate)).ToList();
        var response = new GetServiceUsageStatsResponse
        {
            Success = true,
            Message = "Usage statistics",
            TotalRequests = usages.Count,
            SuccessfulRequests = usages.Count(u => u.Granted),
            FailedRequests = usages.Count(u => !u.Granted)
        };
        response.UsageByUser.AddRange(usages.Where(u => u.UserId != "").GroupBy(u => u.UserId).Select(g => new UsageByUserDto
        {
            UserId = g.Key,
            Username = _store.Users.GetValueOrDefault(g.Key)?.Username ?? "",
            RequestCount = g.Count()
        }));
        response.UsageByCaller.AddRange(usages.Where(u => u.CallerServiceId != "").GroupBy(u => u.CallerServiceId).Select(g => new UsageByCallerDto
        {
            ServiceId = g.Key,
            ServiceName = _store.Services.GetValueOrDefault(g.Key)?.Name ?? "",
            RequestCount = g.Count()
        }));
        return Task.FromResult(response);
    }

    // ---- Service-to-service grants ----

    public override Task<GrantServiceToServicePermissionResponse> GrantServiceToServicePermission(GrantServiceToServicePermissionRequest request, ServerCallContext context)
    {
        if (!_store.Services.ContainsKey(request.SourceServiceId) || !_store.Services.ContainsKey(request.TargetServiceId))
        {
            return Task.FromResult(new GrantServiceToServicePermissionResponse { Success = false, Message = "Source or target service not found" });
        }

        // permission_id carries the permission code here.
        var grant = new ServiceToServicePermissionDto
        {
            Id = Store.NewId(),
            SourceServiceId = request.SourceServiceId,
            TargetServiceId = request.TargetServiceId,
            PermissionCode = request.PermissionId,
            ExpirationDate = request.ExpirationDate,
            Description = request.Description,
            IsActive = true
        };
        _store.ServiceGrants[grant.Id] = grant;
        return Task.FromResult(new GrantServiceToServicePermissionResponse { Success = true, Message = "Permission granted", PermissionId = grant.Id });
    }

    public override Task<RevokeServiceToServicePermissionResponse> RevokeServiceToServicePermission(RevokeServiceToServicePermissionRequest request, ServerCallContext context)
    {
        if (!_store.ServiceGrants.TryGetValue(request.PermissionId, out var grant))
        {
            return Task.FromResult(new RevokeServiceToServicePermissionResponse { Success = false, Message = "Grant not found" });
        }

        grant.IsActive = false;
        return Task.FromResult(new RevokeServiceToServicePermissionResponse { Success = true, Message = "Permission revoked" });
    }

    public override Task<ListServiceToServicePermissionsResponse> ListServiceToServicePermissions(ListServiceToServicePermissionsRequest request, ServerCallContext context)
    {
        var grants = _store.ServiceGrants.Values
            .Where(g => (request.SourceServiceId == "" || g.SourceServiceId == request.SourceServiceId)
                && (request.TargetServiceId == "" || g.TargetServiceId == request.TargetServiceId)
                && (!request.OnlyActive || (g.IsActive && (g.ExpirationDate == 0 || g.ExpirationDate > Store.Now()))))
            .OrderBy(g => g.SourceServiceId).ThenBy(g => g.TargetServiceId).ThenBy(g => g.PermissionCode).ThenBy(g => g.Id);
        var response = new ListServiceToServicePermissionsResponse();
        response.Permissions.AddRange(Store.Page(grants, request.Page, request.PageSize));
        return Task.FromResult(response);
    }

    // ---- User access ----

    public override Task<GetServiceAccessibleUsersResponse> GetServiceAccessibleUsers(GetServiceAccessibleUsersRequest request, ServerCallContext context)
    {
        if (!_store.Services.TryGetValue(request.ServiceId, out var service))
        {
            return Task.FromResult(new GetServiceAccessibleUsersResponse { Success = false, Message = "Service not found" });
        }

        var matches = _store.Users.Values
            .Where(u => request.IncludeInactive || u.IsActive)
            .Select(u => (User: u, Roles: _store.ActiveRolesOf(u.Id, request.ServiceId, request.OrganizationId)
                .Where(r => request.RoleId == "" || r.RoleId == request.RoleId).ToList()))
            .Where(m => m.Roles.Count > 0)
            .OrderBy(m => m.User.Username, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var response = new GetServiceAccessibleUsersResponse
        {
            Success = true,
            Message = "Users found",
            TotalCount = matches.Count,
            Page = request.Page,
            PageSize = request.PageSize,
            ServiceId = service.Id,
            ServiceName = service.Name
        };
        foreach (var (user, roles) in Store.Page(matches, request.Page, request.PageSize))
        {
            var item = new ServiceAccessibleUserDto
            {
                UserId = user.Id,
                Username = user.Username,
                Email = user.Email,
                OrganizationName = OrganizationName(roles.Select(r => r.OrganizationId).FirstOrDefault(o => o != "") ?? "")
            };
            item.Roles.AddRange(RoleEntities(roles));
            response.Users.Add(item);
        }
        return Task.FromResult(response);
    }

    public override Task<CheckUserAccessToServiceResponse> CheckUserAccessToService(CheckUserAccessToServiceRequest request, ServerCallContext context)
    {
        if (!_store.Users.TryGetValue(request.UserId, out var user) || !_store.Services.TryGetValue(request.ServiceId, out var service))
        {
            return Task.FromResult(new CheckUserAccessToServiceResponse { Success = false, Message = "User or service not found" });
        }

        var roles = _store.ActiveRolesOf(user.Id, service.Id, request.OrganizationId).ToList();
        var hasAccess = user.IsActive && roles.Count > 0;
        _store.ServiceUsages.Enqueue(new ServiceUsage(service.Id, "", user.Id, hasAccess, Store.Now()));

        var response = new CheckUserAccessToServiceResponse
        {
            Success = true,
            Message = hasAccess ? "Access granted" : "Access denied",
            HasAccess = hasAccess,
            DenialReason = hasAccess ? "" : !user.IsActive ? "User is inactive" : "User has no role in the service",
            UserId = user.Id,
            Username = user.Username,
            ServiceId = service.Id,
            ServiceName = service.Name,
            OrganizationId = request.OrganizationId,
            OrganizationName = OrganizationName(request.OrganizationId)
        };
        response.Roles.AddRange(RoleEntities(roles));
        response.Permissions.AddRange(_store.PermissionCodesOfRoles(roles.Select(r => r.RoleId)));
        return Task.FromResult(response);
    }

    public override Task<GetUserServicesResponse> GetUserServices(GetUserServicesRequest request, ServerCallContext context)
    {
        if (!_store.Users.TryGetValue(request.UserId, out var user))
        {
            return Task.FromResult(new GetUserServicesResponse { Success = false, Message = "User not found" });
        }

        var response = new GetUserServicesResponse { Success = true, Message = "Services found", UserId = user.Id, Username = user.Username };
        foreach (var group in _store.ActiveRolesOf(user.Id, null, request.OrganizationId).GroupBy(r => (r.ServiceId, r.OrganizationId)))
        {
            var service = _store.Services.GetValueOrDefault(group.Key.ServiceId);
            var item = new UserServiceAccessDto
            {
                ServiceId = group.Key.ServiceId,
                ServiceName = service?.Name ?? "",
                ServiceCode = service?.Code ?? "",
                OrganizationId = group.Key.OrganizationId,
                OrganizationName = OrganizationName(group.Key.OrganizationId),
                IsPrimaryOrganization = _store.Memberships.GetValueOrDefault((user.Id, group.Key.OrganizationId))
            };
            item.Roles.AddRange(RoleEntities(group));
            item.Permissions.AddRange(_store.PermissionCodesOfRoles(group.Select(r => r.RoleId)));
            response.Services.Add(item);
        }
        return Task.FromResult(response);
    }

    // ---- Helpers ----

    private bool SetStatus(string serviceId, ServiceStatus status)
    {
        if (!_store.Services.TryGetValue(serviceId, out var service))
        {
            return false;
        }

        service.Status = status;
        return true;
    }

    private static ServiceCredential NewCredential() =>
        new("ak_" + Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"));

    private IEnumerable<RoleDto> RoleEntities(IEnumerable<UserRole> assignments) =>
        assignments.Select(r => r.RoleId).Distinct().Select(id => _store.Roles[id]);

    private string OrganizationName(string organizationId) =>
        _store.Organizations.GetValueOrDefault(organizationId)?.Name ?? "";
}
