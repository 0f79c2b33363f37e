/*
 * Checks service roles, permissions, system roles, organization roles, user role assignments and
 * permission checks through the client's services. Every test uses fresh ids for services,
 * organizations, codes and users, so lists and counts stay scoped to its own data on the shared
 * StandInServer. Some asserts read the server's Store directly to see two-factor settings the
 * client models do not return. The last test checks which failures come back as results and which
 * as an exception.
 */
using AuthClient.Exceptions;
using AuthClient.Models.Common;
using AuthClient.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace AuthClient.Tests;

/// <summary>
/// Roles, permissions and role assignments through the library's services against the stand-in.
/// Each test uses services and organizations of its own (fresh ids), since the server is shared.
/// </summary>
public class RoleTests : IClassFixture<StandInServer>
{
    private readonly StandInServer _server;

    public RoleTests(StandInServer server) => _server = server;

    /// <summary>
    /// A 32-character hex Guid, used for service ids, organization ids and code suffixes.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Takes the first 8 hex digits of a new id after a fixed prefix, giving each test its own
    /// users.
    /// </summary>
    private static Task<string> RegisterUserAsync(ServiceProvider provider) =>
        StandInServer.RegisterUserAsync(provider, "role-user-" + NewId()[..8]);

    [Fact]
    public async Task Service_roles_create_get_update_activate_list_delete()
    {
        using var provider = _server.CreateClient();
        var roles = StandInServer.Get<IRoleService>(provider);
        var service = NewId();

        var editor = (await roles.CreateRoleAsync("editor", "edits", service)).Role!;
        // A new role is active and is not a system role.
        Assert.Equal(("editor", "edits", service, true, false), (editor.Name, editor.Description, editor.ServiceId, editor.IsActive, editor.IsSystem));
        // CreateDate is compared with UtcNow within five minutes either way, so it must be a UTC
        // time and the check tolerates some clock difference.
        Assert.InRange(editor.CreateDate, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(5));
        var viewer = (await roles.CreateRoleAsync("viewer", "views", service)).Role!;
        // This role belongs to a different service, so the service-scoped listing below must leave
        // it out.
        await roles.CreateRoleAsync("elsewhere", "", NewId());

        // An empty description keeps the old one; only the name changes.
        var updated = (await roles.UpdateRoleAsync(editor.Id, "chief editor", "")).Role!;
        Assert.Equal(("chief editor", "edits"), (updated.Name, updated.Description));
        Assert.True((await roles.DeactivateRoleAsync(editor.Id)).Success);
        Assert.False((await roles.GetRoleAsync(editor.Id)).Role!.IsActive);
        Assert.True((await roles.ActivateRoleAsync(editor.Id)).Success);
        var fetched = (await roles.GetRoleAsync(editor.Id)).Role!;
        Assert.Equal(("chief editor", true), (fetched.Name, fetched.IsActive));

        var page1 = await roles.ListRolesAsync(1, 1, service);
        var page2 = await roles.ListRolesAsync(2, 1, service);
        // The service holds two roles. Pages of size 1 give one each, and together they cover
        // editor and viewer in any order.
        Assert.Equal((2, 1, 1), (page1.TotalCount, page1.Roles.Count, page2.Roles.Count));
        Assert.Equal(new[] { editor.Id, viewer.Id }.Order(), page1.Roles.Concat(page2.Roles).Select(r => r.Id).Order());

        Assert.True((await roles.DeleteRoleAsync(editor.Id)).Success);
        Assert.False((await roles.GetRoleAsync(editor.Id)).Success);
        // After deletion the service lists only viewer.
        Assert.Equal(1, (await roles.ListRolesAsync(1, 50, service)).TotalCount);
    }

    [Fact]
    public async Task Permissions_create_get_update_list_delete_and_role_links()
    {
        using var provider = _server.CreateClient();
        var permissions = StandInServer.Get<IPermissionService>(provider);
        var service = NewId();

        var read = (await permissions.CreatePermissionAsync("doc.read", "Read", "reads documents", service)).Permission!;
        Assert.Equal(("doc.read", "Read", service), (read.Code, read.Name, read.ServiceId));
        Assert.InRange(read.CreateDate, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(5));
        var write = (await permissions.CreatePermissionAsync("doc.write", "Write", "", service)).Permission!;
        // The same code in another service is allowed, and the listing below still returns only
        // this service's two permissions.
        await permissions.CreatePermissionAsync("doc.read", "Read", "", NewId());

        // An empty description keeps the existing one, as the fetched permission shows.
        await permissions.UpdatePermissionAsync(read.Id, "Read documents", "");
        var fetched = (await permissions.GetPermissionAsync(read.Id)).Permission!;
        Assert.Equal(("doc.read", "Read documents", "reads documents"), (fetched.Code, fetched.Name, fetched.Description));
        var listed = await permissions.ListPermissionsAsync(1, 50, service);
        Assert.Equal(new[] { read.Id, write.Id }.Order(), listed.Permissions.Select(p => p.Id).Order());

        var role = (await StandInServer.Get<IRoleService>(provider).CreateRoleAsync("reader", "", service)).Role!;
        Assert.True((await permissions.AssignPermissionToRoleAsync(role.Id, read.Id)).Success);
        Assert.True((await permissions.AssignPermissionToRoleAsync(role.Id, write.Id)).Success);
        Assert.True((await permissions.RemovePermissionFromRoleAsync(role.Id, write.Id)).Success);
        // Removing a link that is already gone fails.
        Assert.False((await permissions.RemovePermissionFromRoleAsync(role.Id, write.Id)).Success);
        Assert.Equal(new[] { "doc.read" }, (await permissions.GetRolePermissionsAsync(role.Id)).Permissions.Select(p => p.Code));

        Assert.True((await permissions.DeletePermissionAsync(read.Id)).Success);
        Assert.False((await permissions.GetPermissionAsync(read.Id)).Success);
        // Deleting a permission also removes its link to the role.
        Assert.Empty((await permissions.GetRolePermissionsAsync(role.Id)).Permissions);
    }

    [Fact]
    public async Task A_permission_create_whose_reply_is_lost_is_not_sent_again()
    {
        using var provider = _server.CreateClientLosingFirstReply("CreatePermission", out var calls);
        var permissions = StandInServer.Get<IPermissionService>(provider);
        var service = NewId();

        await Assert.ThrowsAnyAsync<Exception>(() => permissions.CreatePermissionAsync("doc.lost", "Lost", "", service));
        Assert.Equal(1, calls.Value);
        // The new service holds exactly one permission: the create reached the server once and was
        // not resent.
        Assert.Equal(1, (await permissions.ListPermissionsAsync(1, 50, service)).TotalCount);
    }

    [Fact]
    public async Task System_roles_create_get_by_id_and_code_update_deactivate_list()
    {
        using var provider = _server.CreateClient();
        var systemRoles = StandInServer.Get<ISystemRoleService>(provider);
        var code = "auditor-" + NewId();

        var created = (await systemRoles.CreateSystemRoleAsync("Auditor", "audits", code, true, TwoFactorAuthType.Always, 30)).Role!;
        Assert.Equal(("Auditor", "audits", true, true), (created.Name, created.Description, created.IsSystem, created.IsActive));
        Assert.Equal("Auditor", (await systemRoles.GetSystemRoleAsync(created.Id)).Role!.Name);
        Assert.Equal(created.Id, (await systemRoles.GetSystemRoleByCodeAsync(code)).Role!.Id);
        // A system role code already in use is refused.
        Assert.False((await systemRoles.CreateSystemRoleAsync("Other", "", code)).Success);
        await systemRoles.CreateSystemRoleAsync("Reviewer", "", "reviewer-" + NewId());

        // A null name keeps the current name, while the description is replaced.
        var updated = (await systemRoles.UpdateSystemRoleAsync(created.Id, null, "audits everything")).Role!;
        Assert.Equal(("Auditor", "audits everything"), (updated.Name, updated.Description));
        // The 2FA arguments left out keep the role's second factor, as the server holds it.
        var details = _server.App.Services.GetRequiredService<AuthServer.Store>().RoleDetails[created.Id];
        // The expected enum is the server's own contract type, since the values come from the
        // server's Store.
        Assert.Equal((true, AuthServer.Contracts.TwoFactorAuthType.Always, 30), (details.TwoFactorEnabled, details.TwoFactorType, details.TwoFactorPeriodDays));

        Assert.True((await systemRoles.DeleteSystemRoleAsync(created.Id)).Success);
        // DeleteSystemRole only deactivates: the role is still found, with IsActive false, and can
        // be activated again.
        Assert.False((await systemRoles.GetSystemRoleAsync(created.Id)).Role!.IsActive);
        Assert.True((await systemRoles.ActivateSystemRoleAsync(created.Id)).Success);
        Assert.True((await systemRoles.GetSystemRoleByCodeAsync(code)).Role!.IsActive);
        Assert.True((await systemRoles.DeactivateSystemRoleAsync(created.Id)).Success);
        Assert.False((await systemRoles.GetSystemRoleAsync(created.Id)).Role!.IsActive);

        var all = await systemRoles.ListSystemRolesAsync(1, 1000);
        Assert.Contains(all.Roles, r => r.Id == created.Id);
        Assert.Equal(all.Roles.Count, all.TotalCount);
        // With page size 1, page number TotalCount is the last page, and it must hold the last
        // role of the full list.
        var last = await systemRoles.ListSystemRolesAsync(all.TotalCount, 1);
        Assert.Equal(all.Roles[^1].Id, Assert.Single(last.Roles).Id);
    }

    [Fact]
    public async Task System_role_permissions_and_services()
    {
        using var provider = _server.CreateClient();
        var systemRoles = StandInServer.Get<ISystemRoleService>(provider);
        var permissions = StandInServer.Get<IPermissionService>(provider);
        var read = (await permissions.CreatePermissionAsync("audit.read-" + NewId(), "Read", "", "")).Permission!;
        var export = (await permissions.CreatePermissionAsync("audit.export-" + NewId(), "Export", "", "")).Permission!;
        var service = NewId();

        // The same permission id is passed twice but is stored as a single link, as the count of 1
        // shows.
        var role = (await systemRoles.CreateSystemRoleAsync("Auditor", "", "auditor-" + NewId(), permissionIds: new[] { read.Id, read.Id })).Role!;
        var first = await systemRoles.GetSystemRolePermissionsAsync(role.Id);
        Assert.Equal(new[] { read.Id }, first.Permissions.Select(p => p.Id));
        Assert.Equal(1, first.TotalCount);
        Assert.True((await systemRoles.AssignPermissionToSystemRoleAsync(role.Id, export.Id)).Success);
        // Assigning a permission already on the role fails.
        Assert.False((await systemRoles.AssignPermissionToSystemRoleAsync(role.Id, export.Id)).Success);
        Assert.True((await systemRoles.RemovePermissionFromSystemRoleAsync(role.Id, read.Id)).Success);
        Assert.Equal(new[] { export.Id }, (await systemRoles.GetSystemRolePermissionsAsync(role.Id)).Permissions.Select(p => p.Id));

        Assert.True((await systemRoles.AssignSystemRoleToServiceAsync(role.Id, service)).Success);
        // Linking a system role to a service works once. The repeat link fails, and so does
        // removing a link that is already gone.
        Assert.False((await systemRoles.AssignSystemRoleToServiceAsync(role.Id, service)).Success);
        Assert.True((await systemRoles.RemoveSystemRoleFromServiceAsync(role.Id, service)).Success);
        Assert.False((await systemRoles.RemoveSystemRoleFromServiceAsync(role.Id, service)).Success);
    }

    [Fact]
    public async Task Organization_roles_create_get_update_deactivate_list()
    {
        using var provider = _server.CreateClient();
        var orgRoles = StandInServer.Get<IOrganizationRoleService>(provider);
        var organization = NewId();

        var manager = (await orgRoles.CreateOrganizationRoleAsync("Manager", "manages", organization, twoFactorType: 1)).Role!;
        Assert.Equal(("Manager", "manages", false, true), (manager.Name, manager.Description, manager.IsSystem, manager.IsActive));
        var clerk = (await orgRoles.CreateOrganizationRoleAsync("Clerk", "", organization)).Role!;
        // The same name is allowed in a different organization, and the listing below leaves it
        // out.
        await orgRoles.CreateOrganizationRoleAsync("Clerk", "", NewId());

        // An empty description keeps "manages"; only the name changes.
        var updated = (await orgRoles.UpdateOrganizationRoleAsync(manager.Id, "Head manager", "")).Role!;
        Assert.Equal(("Head manager", "manages"), (updated.Name, updated.Description));
        Assert.True(_server.App.Services.GetRequiredService<AuthServer.Store>().RoleDetails[manager.Id].TwoFactorEnabled);
        Assert.Equal("Head manager", (await orgRoles.GetOrganizationRoleAsync(manager.Id)).Role!.Name);

        // As with system roles, delete deactivates, and the role can be read and activated again.
        Assert.True((await orgRoles.DeleteOrganizationRoleAsync(manager.Id)).Success);
        Assert.False((await orgRoles.GetOrganizationRoleAsync(manager.Id)).Role!.IsActive);
        Assert.True((await orgRoles.ActivateOrganizationRoleAsync(manager.Id)).Success);
        Assert.True((await orgRoles.GetOrganizationRoleAsync(manager.Id)).Role!.IsActive);
        Assert.True((await orgRoles.DeactivateOrganizationRoleAsync(manager.Id)).Success);

        var page1 = await orgRoles.ListOrganizationRolesAsync(organization, 1, 1);
        var page2 = await orgRoles.ListOrganizationRolesAsync(organization, 2, 1);
        // The deactivated manager still appears in the listing, so the organization lists 2 roles.
        Assert.Equal((2, 1, 1), (page1.TotalCount, page1.Roles.Count, page2.Roles.Count));
        Assert.Equal(new[] { manager.Id, clerk.Id }.Order(), page1.Roles.Concat(page2.Roles).Select(r => r.Id).Order());
    }

    [Fact]
    public async Task User_roles_assign_read_remove_and_users_by_role()
    {
        using var provider = _server.CreateClient();
        var userRoles = StandInServer.Get<IUserRoleService>(provider);
        var service = NewId();
        var organization = NewId();
        var role = (await StandInServer.Get<IRoleService>(provider).CreateRoleAsync("operator", "operates", service)).Role!;
        var first = await RegisterUserAsync(provider);
        var second = await RegisterUserAsync(provider);

        Assert.True((await userRoles.AssignRoleToUserAsync(first, role.Id, service)).Success);
        // A second assignment of the same role in the same service fails.
        Assert.False((await userRoles.AssignRoleToUserAsync(first, role.Id, service)).Success);
        // The second user's assignment is tied to an organization, which the organization filter
        // below relies on.
        Assert.True((await userRoles.AssignRoleToUserAsync(second, role.Id, service, organization)).Success);

        var held = Assert.Single((await userRoles.GetUserRolesAsync(first, service)).Roles);
        Assert.Equal((role.Id, "operator", "operates", service), (held.Id, held.Name, held.Description, held.ServiceId));
        // GetUserRoles is scoped by service, and an unknown service gives an empty list.
        Assert.Empty((await userRoles.GetUserRolesAsync(first, NewId())).Roles);

        var byRole = await userRoles.GetUsersByRoleAsync(role.Id);
        // Without a filter both users hold the role, whatever their organization.
        Assert.Equal(new[] { first, second }.Order(), byRole.Users.Select(u => u.Id).Order());
        Assert.Equal(second, Assert.Single((await userRoles.GetUsersByRoleAsync(role.Id, organizationId: organization)).Users).Id);
        // Both users hold the role in this service. Page 2 of size 1 returns one user while
        // TotalCount stays 2.
        var page2 = await userRoles.GetUsersByServiceRoleAsync(role.Id, service, page: 2, pageSize: 1);
        Assert.Equal((2, 1), (page2.TotalCount, page2.Users.Count));
        Assert.Empty((await userRoles.GetUsersByServiceRoleAsync(role.Id, NewId())).Users);

        Assert.True((await userRoles.RemoveRoleFromUserAsync(first, role.Id, service)).Success);
        Assert.False((await userRoles.RemoveRoleFromUserAsync(first, role.Id, service)).Success);
        // With no service given, the user is left with no roles at all.
        Assert.Empty((await userRoles.GetUserRolesAsync(first)).Roles);
    }

    [Fact]
    public async Task Permission_granted_through_an_assigned_role_then_denied_after_removal()
    {
        using var provider = _server.CreateClient();
        var service = NewId();
        var role = (await StandInServer.Get<IRoleService>(provider).CreateRoleAsync("publisher", "", service)).Role!;
        var permissions = StandInServer.Get<IPermissionService>(provider);
        var publish = (await permissions.CreatePermissionAsync("doc.publish", "Publish", "", service)).Permission!;
        await permissions.AssignPermissionToRoleAsync(role.Id, publish.Id);
        var user = await RegisterUserAsync(provider);
        var userRoles = StandInServer.Get<IUserRoleService>(provider);
        var validation = StandInServer.Get<ITokenValidationService>(provider);

        // Before the role is assigned, the check returns no permission.
        Assert.False((await validation.CheckPermissionAsync(user, service, "doc.publish")).HasPermission);
        Assert.True((await userRoles.AssignRoleToUserAsync(user, role.Id, service)).Success);
        var granted = await validation.CheckPermissionAsync(user, service, "doc.publish");
        Assert.True(granted.Success && granted.HasPermission, granted.Message);

        Assert.True((await userRoles.RemoveRoleFromUserAsync(user, role.Id, service)).Success);
        var denied = await validation.CheckPermissionAsync(user, service, "doc.publish");
        // Success and HasPermission are asserted together, so a denial must be a successful check
        // answering no, not a failed call.
        Assert.True(denied.Success && !denied.HasPermission, denied.Message);
    }

    [Fact]
    public async Task Unknown_role_id_comes_back_as_the_expected_failure()
    {
        using var provider = _server.CreateClient();
        var unknown = NewId();
        var user = await RegisterUserAsync(provider);

        Assert.False((await StandInServer.Get<IRoleService>(provider).GetRoleAsync(unknown)).Success);
        Assert.False((await StandInServer.Get<IPermissionService>(provider).GetRolePermissionsAsync(unknown)).Success);
        Assert.False((await StandInServer.Get<ISystemRoleService>(provider).GetSystemRoleAsync(unknown)).Success);
        Assert.False((await StandInServer.Get<IOrganizationRoleService>(provider).GetOrganizationRoleAsync(unknown)).Success);
        Assert.False((await StandInServer.Get<IUserRoleService>(provider).AssignRoleToUserAsync(user, unknown, NewId())).Success);
        // Every call returns a failed result for the unknown role id, including an assignment of
        // that role to a real user.
        Assert.False((await StandInServer.Get<IUserRoleService>(provider).GetUsersByRoleAsync(unknown)).Success);

        // GetSystemRolePermissions has no success flag: an unknown role is NotFound, which the
        // service turns into AuthClientException.
        var ex = await Assert.ThrowsAsync<AuthClientException>(() => StandInServer.Get<ISystemRoleService>(provider).GetSystemRolePermissionsAsync(unknown));
        // The exception message must match exactly the text the service carries for a missing
        // system role.
        Assert.Equal("Системная роль не найдена", ex.Message);
    }
}
