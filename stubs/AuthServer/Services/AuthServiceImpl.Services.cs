// Stand-in for the authorization server: AuthService sign-in of registered services (checked
// against the credentials from RegisterService / RegenerateCredentials), service token refresh,
// and service access checks answered from the service-to-service grants and service permissions.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public partial class AuthServiceImpl
{
    /// <summary>
    /// How long a ValidateServiceAccess answer may be cached by the caller.
    /// </summary>
    private static readonly TimeSpan ServiceAccessCacheTime = TimeSpan.FromMinutes(5);

    public override Task<AuthResponse> LoginService(LoginServiceRequest request, ServerCallContext context)
    {
        // Without a service code the service is found by its API key.
        var service = _store.Services.Values.FirstOrDefault(s => request.ServiceCode == ""
            ? _store.ServiceCredentials.GetValueOrDefault(s.Id)?.ApiKey == request.ApiKey
            : s.Code == request.ServiceCode);
        if (service == null || service.Status != ServiceStatus.Active
            || !_store.ServiceCredentials.TryGetValue(service.Id, out var credential)
            || credential.ApiKey != request.ApiKey || credential.ApiSecret != request.ApiSecret)
        {
            return Task.FromResult(new AuthResponse { Success = false, Message = "Invalid service code, API key or secret" });
        }

        return Task.FromResult(IssueTokens(service.Id, service.Code, service.Id, "", isService: true));
    }

    public override Task<AuthResponse> RefreshServiceToken(RefreshServiceTokenRequest request, ServerCallContext context)
    {
        // A refresh token is used once: the old pair is revoked and a new pair issued. As at login,
        // the service must be active.
        var record = _store.Tokens.Values.FirstOrDefault(t => t.IsServiceToken && t.RefreshToken == request.RefreshToken);
        if (record == null || record.IsRevoked || record.RefreshExpiresAt <= Store.Now()
            || _store.Services.GetValueOrDefault(record.ServiceId)?.Status != ServiceStatus.Active)
        {
            return Task.FromResult(new AuthResponse { Success = false, Message = "Invalid or used refresh token" });
        }

        record.IsRevoked = true;
        return Task.FromResult(IssueTokens(record.ServiceId, record.Username, record.ServiceId, "", isService: true));
    }

    public override Task<ValidateServiceAccessResponse> ValidateServiceAccess(ValidateServiceAccessRequest request, ServerCallContext context)
    {
        var record = FindLiveToken(request.ServiceToken);
        if (record == null || !record.IsServiceToken)
        {
            return Task.FromResult(new ValidateServiceAccessResponse { IsAuthorized = false, Message = "Invalid service token" });
        }

        record.LastUsed = Store.Now();
        var codes = _store.ActiveGrants(record.ServiceId, request.TargetServiceId).Select(g => g.PermissionCode).Distinct().ToList();
        var authorized = codes.Count > 0;
        _store.ServiceUsages.Enqueue(new ServiceUsage(request.TargetServiceId, record.ServiceId, "", authorized, Store.Now()));

        var response = new ValidateServiceAccessResponse
        {
            IsAuthorized = authorized,
            Message = authorized ? "Access granted" : "No active grant for the target service",
            SourceServiceId = record.ServiceId,
            SourceServiceName = _store.Services.GetValueOrDefault(record.ServiceId)?.Name ?? "",
            CacheUntil = Store.Now() + (long)ServiceAccessCacheTime.TotalSeconds
        };
        response.Permissions.AddRange(codes);
        return Task.FromResult(response);
    }

    public override Task<ValidateServiceAccessBatchResponse> ValidateServiceAccessBatch(ValidateServiceAccessBatchRequest request, ServerCallContext context)
    {
        if (!_store.Services.ContainsKey(request.TargetServiceId))
        {
            throw new RpcException(new Status(StatusCode.NotFound, "Service not found"));
        }

        // Each code is checked against the permissions assigned to the target service.
        var assigned = _store.ServicePermissions.Keys
            .Where(p => p.ServiceId == request.TargetServiceId && _store.Permissions.ContainsKey(p.PermissionId))
            .Select(p => _store.Permissions[p.PermissionId].Code)
            .ToHashSet();
        var response = new ValidateServiceAccessBatchResponse
        {
            IsAuthorized = request.PermissionCodes.All(assigned.Contains)
        };
        foreach (var code in request.PermissionCodes)
        {
            response.PermissionsCheck[code] = assigned.Contains(code);
        }
        return Task.FromResult(response);
    }
}
