// Stand-in for the authorization server: the role area's own state (what RoleDto does not carry:
// the kind of each role, a system role's code, 2FA settings, an organization role's organization,
// and the services a system role is assigned to).
using System.Collections.Concurrent;
using AuthServer.Contracts;

namespace AuthServer;

/// <summary>
/// Which service a role belongs to: RoleService, SystemRoleService or OrganizationRoleService.
/// </summary>
public enum RoleKind
{
    Service,
    System,
    Organization
}

/// <summary>
/// The data of a role that RoleDto does not carry.
/// </summary>
public class RoleDetails
{
    public RoleKind Kind { get; init; }
    public string Code { get; init; } = "";
    public string OrganizationId { get; init; } = "";
    public bool TwoFactorEnabled { get; set; }
    public TwoFactorAuthType TwoFactorType { get; set; }
    public int TwoFactorPeriodDays { get; set; }
}

public partial class Store
{
    /// <summary>Per-role data beside Roles, by role id.</summary>
    public ConcurrentDictionary<string, RoleDetails> RoleDetails { get; } = new();

    /// <summary>(system role id, service id) links (SystemRoleService.AssignSystemRoleToService).</summary>
    public ConcurrentDictionary<(string RoleId, string ServiceId), bool> SystemRoleServices { get; } = new();

    /// <summary>The role with this id if it is of the given kind.</summary>
    public RoleDto? FindRole(string roleId, RoleKind kind) =>
        Roles.TryGetValue(roleId, out var role) && RoleDetails.TryGetValue(role.Id, out var details) && details.Kind == kind
            ? role
            : null;

    /// <summary>Stores a new role of the given kind, active and created now, and returns it.</summary>
    public RoleDto AddRole(string name, string description, string serviceId, RoleDetails details)
    {
        var role = new RoleDto
        {
            Id = NewId(),
            Name = name,
            Description = description,
            ServiceId = serviceId,
            IsSystem = details.Kind == RoleKind.System,
            IsActive = true,
            CreateDate = Now()
        };
        RoleDetails[role.Id] = details;
        Roles[role.Id] = role;
        return role;
    }

    /// <summary>Sets is_active of the role with this id and kind; false if there is none.</summary>
    public bool SetRoleActive(string roleId, RoleKind kind, bool active)
    {
        var role = FindRole(roleId, kind);
        if (role == null)
        {
            return false;
        }

        role.IsActive = active;
        return true;
    }

    /// <summary>
    /// Links a permission to a role (of any kind when kind is null). Returns the refusal for an
    /// unknown role or permission or an existing link, else null.
    /// </summary>
    public string? LinkPermission(string roleId, string permissionId, RoleKind? kind)
    {
        if (kind == null ? !Roles.ContainsKey(roleId) : FindRole(roleId, kind.Value) == null)
        {
            return $"Role '{roleId}' not found";
        }
        if (!Permissions.ContainsKey(permissionId))
        {
            return $"Permission '{permissionId}' not found";
        }
        return RolePermissions.TryAdd((roleId, permissionId), true) ? null : "The role already has this permission";
    }

    /// <summary>The permissions linked to a role, in creation order.</summary>
    public IEnumerable<PermissionDto> PermissionsOfRole(string roleId) =>
        RolePermissions.Keys.Where(l => l.RoleId == roleId)
            .Select(l => Permissions.GetValueOrDefault(l.PermissionId))
            .OfType<PermissionDto>()
            .OrderBy(p => p.CreateDate).ThenBy(p => p.Id, StringComparer.Ordinal);
}

/// <summary>
/// Creation order and 1-based paging for the role area's lists.
/// </summary>
public static class RolePaging
{
    /// <summary>Roles in creation order (create date, then id, so that pages are stable).</summary>
    public static IEnumerable<RoleDto> InCreationOrder(this IEnumerable<RoleDto> roles) =>
        roles.OrderBy(r => r.CreateDate).ThenBy(r => r.Id, StringComparer.Ordinal);
}
