// Stand-in for the authorization server: the in-memory state that its service classes share.
// Each area keeps what only it reads in a Store.<Area>.cs part of its own.
using System.Collections.Concurrent;
using AuthServer.Contracts;

namespace AuthServer;

/// <summary>
/// A user's role, scoped to a service and (empty for none) an organization.
/// </summary>
public record UserRole(string UserId, string RoleId, string ServiceId, string OrganizationId);

/// <summary>
/// A token pair the stand-in issued, to a user or to a service.
/// </summary>
public class TokenRecord
{
    public string TokenId { get; init; } = "";
    public string AccessToken { get; init; } = "";
    public string RefreshToken { get; init; } = "";
    public string UserId { get; init; } = "";
    public string Username { get; init; } = "";
    public string ServiceId { get; init; } = "";
    public string OrganizationId { get; init; } = "";
    public bool IsServiceToken { get; init; }
    public long ExpiresAt { get; init; }
    public long RefreshExpiresAt { get; init; }
    public long CreateDate { get; init; }
    public long LastUsed { get; set; }
    public bool IsRevoked { get; set; }
}

/// <summary>
/// The stand-in's shared in-memory state.
/// </summary>
public partial class Store
{
    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public static string NewId() => Guid.NewGuid().ToString();

    /// <summary>Users by id (UserService).</summary>
    public ConcurrentDictionary<string, UserDto> Users { get; } = new();

    /// <summary>Passwords by user id.</summary>
    public ConcurrentDictionary<string, string> Passwords { get; } = new();

    /// <summary>Issued tokens by token id (AuthService).</summary>
    public ConcurrentDictionary<string, TokenRecord> Tokens { get; } = new();

    /// <summary>Roles by id: service, system and organization roles (role services).</summary>
    public ConcurrentDictionary<string, RoleDto> Roles { get; } = new();

    /// <summary>Permissions by id (RoleService).</summary>
    public ConcurrentDictionary<string, PermissionDto> Permissions { get; } = new();

    /// <summary>(role id, permission id) pairs: the permissions each role grants.</summary>
    public ConcurrentDictionary<(string RoleId, string PermissionId), bool> RolePermissions { get; } = new();

    /// <summary>Roles assigned to users (UserService).</summary>
    public ConcurrentDictionary<UserRole, bool> UserRoles { get; } = new();

    /// <summary>Organizations by id (OrganizationService).</summary>
    public ConcurrentDictionary<string, OrganizationDto> Organizations { get; } = new();

    /// <summary>(user id, organization id) memberships; the value says whether it is the user's primary one.</summary>
    public ConcurrentDictionary<(string UserId, string OrganizationId), bool> Memberships { get; } = new();

    /// <summary>Persons by id (PersonService).</summary>
    public ConcurrentDictionary<string, PersonDto> Persons { get; } = new();

    /// <summary>Registered services by id (ServiceManagementService).</summary>
    public ConcurrentDictionary<string, ServiceDto> Services { get; } = new();

    /// <summary>
    /// One page of a list: page is 1-based (below 1 counts as 1); a page size of 0 or less gives all.
    /// </summary>
    public static IEnumerable<T> Page<T>(IEnumerable<T> items, int page, int pageSize) =>
        pageSize <= 0 ? items : items.Skip((Math.Max(page, 1) - 1) * pageSize).Take(pageSize);

    public UserDto? FindUserByName(string username) =>
        Users.Values.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The user's role assignments, for a service and an organization when those are not empty.
    /// </summary>
    public IEnumerable<UserRole> RolesOf(string userId, string? serviceId = null, string? organizationId = null) =>
        UserRoles.Keys.Where(r => r.UserId == userId
            && (string.IsNullOrEmpty(serviceId) || r.ServiceId == serviceId)
            && (string.IsNullOrEmpty(organizationId) || r.OrganizationId == organizationId));

    /// <summary>The user's assignments of active roles (same filters as RolesOf).</summary>
    public IEnumerable<UserRole> ActiveRolesOf(string userId, string? serviceId = null, string? organizationId = null) =>
        RolesOf(userId, serviceId, organizationId)
            .Where(r => Roles.TryGetValue(r.RoleId, out var role) && role.IsActive);

    /// <summary>Names of the active roles the user holds (same filters as RolesOf).</summary>
    public List<string> RoleNamesOf(string userId, string? serviceId = null, string? organizationId = null) =>
        RolesOf(userId, serviceId, organizationId)
            .Select(r => Roles.TryGetValue(r.RoleId, out var role) && role.IsActive ? role.Name : null)
            .OfType<string>().Distinct().ToList();

    /// <summary>Codes of the permissions the given roles grant.</summary>
    public IEnumerable<string> PermissionCodesOfRoles(IEnumerable<string> roleIds)
    {
        var ids = roleIds.ToHashSet();
        return RolePermissions.Keys
            .Where(p => ids.Contains(p.RoleId) && Permissions.ContainsKey(p.PermissionId))
            .Select(p => Permissions[p.PermissionId].Code)
            .Distinct();
    }

    /// <summary>Codes of the permissions the user's active roles grant (same filters as RolesOf).</summary>
    public List<string> PermissionCodesOf(string userId, string? serviceId = null, string? organizationId = null) =>
        PermissionCodesOfRoles(ActiveRolesOf(userId, serviceId, organizationId).Select(r => r.RoleId)).ToList();
}
