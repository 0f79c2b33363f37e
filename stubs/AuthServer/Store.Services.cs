// Stand-in for the authorization server: the in-memory state of registered services that only the
// service areas read (credentials, service permissions, service-to-service grants, usage, modules
// and links). The services themselves are in Store.Services.
using System.Collections.Concurrent;
using AuthServer.Contracts;

namespace AuthServer;

/// <summary>
/// A registered service's API key and secret, the ones LoginService checks.
/// </summary>
public record ServiceCredential(string ApiKey, string ApiSecret);

/// <summary>
/// One recorded call to a service: from a calling service (ValidateServiceAccess) or about a user
/// (CheckUserAccessToService); Granted says whether access was given.
/// </summary>
public record ServiceUsage(string ServiceId, string CallerServiceId, string UserId, bool Granted, long At);

public partial class Store
{
    /// <summary>Credentials by service id (RegisterService, RegenerateCredentials).</summary>
    public ConcurrentDictionary<string, ServiceCredential> ServiceCredentials { get; } = new();

    /// <summary>(service id, permission id) pairs assigned to services, with the unix time of the assignment.</summary>
    public ConcurrentDictionary<(string ServiceId, string PermissionId), long> ServicePermissions { get; } = new();

    /// <summary>Service-to-service grants by grant id.</summary>
    public ConcurrentDictionary<string, ServiceToServicePermissionDto> ServiceGrants { get; } = new();

    /// <summary>Recorded calls, for the usage statistics.</summary>
    public ConcurrentQueue<ServiceUsage> ServiceUsages { get; } = new();

    /// <summary>Service modules by id.</summary>
    public ConcurrentDictionary<string, ServiceModuleDto> ServiceModules { get; } = new();

    /// <summary>Module-to-service links by id.</summary>
    public ConcurrentDictionary<string, ServiceModuleLinkDto> ServiceModuleLinks { get; } = new();

    /// <summary>
    /// The active grants from one service to another, unexpired at this moment (0 = never expires).
    /// </summary>
    public IEnumerable<ServiceToServicePermissionDto> ActiveGrants(string sourceServiceId, string targetServiceId) =>
        ServiceGrants.Values.Where(g => g.SourceServiceId == sourceServiceId && g.TargetServiceId == targetServiceId
            && g.IsActive && (g.ExpirationDate == 0 || g.ExpirationDate > Now()));
}
