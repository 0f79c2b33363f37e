/*
 * Checks the client library's organization, membership and assignment services against a shared
 * StandInServer. Each test builds its own ServiceProvider through CreateClient and resolves
 * services with StandInServer.Get. It creates organizations with unique codes and users with
 * unique names, so data left by other tests on the same server cannot collide. After each change,
 * the test reads state back through the same services to check that the change is visible.
 */
using AuthClient.Models.Organization;
using AuthClient.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace AuthClient.Tests;

public class OrganizationTests : IClassFixture<StandInServer>
{
    /// <summary>
    /// The same fixture instance serves every test in the class, and server state outlives each
    /// test. That is why every code and username here is made unique.
    /// </summary>
    private readonly StandInServer _server;

    public OrganizationTests(StandInServer server) => _server = server;

    /// <summary>
    /// Joins the prefix, a dash and a 32-digit hex Guid, then keeps the first 20 characters. For
    /// "org" that is "org-" plus 16 hex digits, which is 64 random bits. The joined string is
    /// always at least 33 characters long, so the range never overruns. A prefix of 20 or more
    /// characters would leave no random part at all.
    /// </summary>
    private static string Unique(string prefix) => $"{prefix}-{Guid.NewGuid():N}"[..20];

    /// <summary>
    /// Passes a fresh code, the name, a description built from the name and an optional parent. It
    /// asserts success with the server's message, so a failure stops the test here and not at a
    /// later null dereference. The null-forgiving return relies on Success implying that
    /// Organization is set.
    /// </summary>
    private static async Task<OrganizationInfo> CreateOrg(IOrganizationService orgs, string name, string? parentId = null)
    {
        var created = await orgs.CreateOrganizationAsync(Unique("org"), name, $"{name} description", parentId);
        Assert.True(created.Success, created.Message);
        return created.Organization!;
    }

    /// <summary>
    /// Registers a user with a unique username and yields the new user's id.
    /// </summary>
    private static Task<string> RegisterUser(ServiceProvider provider) =>
        StandInServer.RegisterUserAsync(provider, Unique("user"));

    [Fact]
    public async Task Organization_create_get_update_activate_delete()
    {
        using var provider = _server.CreateClient();
        var orgs = StandInServer.Get<IOrganizationService>(provider);

        var parent = await CreateOrg(orgs, "Parent");
        var child = await CreateOrg(orgs, "Child", parent.Id);
        var got = (await orgs.GetOrganizationAsync(child.Id)).Organization!;
        // The tuple compare checks, in one assert, that every field given at creation came back,
        // that the parent link was stored and that a new organization starts active.
        Assert.Equal((child.Code, "Child", "Child description", parent.Id, true), (got.Code, got.Name, got.Description, got.ParentOrganizationId, got.IsActive));
        // Reusing the child's code fails, so codes must be unique across organizations.
        Assert.False((await orgs.CreateOrganizationAsync(child.Code, "Same code", null)).Success);

        // The update changes the code as well as the name. The "NEW-" prefix keeps the new code
        // distinct from the old one and still unique.
        Assert.Equal("Renamed", (await orgs.UpdateOrganizationAsync(child.Id, "NEW-" + child.Code, "Renamed", "New text")).Organization!.Name);
        got = (await orgs.GetOrganizationAsync(child.Id)).Organization!;
        Assert.Equal(("NEW-" + child.Code, "Renamed", "New text"), (got.Code, got.Name, got.Description));

        // Each IsActive read follows its own switch, so both directions of the round trip are seen
        // by a fresh Get.
        Assert.True((await orgs.DeactivateOrganizationAsync(child.Id)).Success);
        Assert.False((await orgs.GetOrganizationAsync(child.Id)).Organization!.IsActive);
        Assert.True((await orgs.ActivateOrganizationAsync(child.Id)).Success);
        Assert.True((await orgs.GetOrganizationAsync(child.Id)).Organization!.IsActive);

        Assert.False((await orgs.DeleteOrganizationAsync(parent.Id)).Success); // has a child
        // With forceDelete the parent goes even though it has a child. The child goes with it: its
        // Get then fails, and Activate on the deleted parent fails too.
        Assert.True((await orgs.DeleteOrganizationAsync(parent.Id, forceDelete: true)).Success);
        Assert.False((await orgs.GetOrganizationAsync(child.Id)).Success);
        Assert.False((await orgs.ActivateOrganizationAsync(parent.Id)).Success);
    }

    [Fact]
    public async Task Organization_list_children_parent_and_users()
    {
        using var provider = _server.CreateClient();
        var orgs = StandInServer.Get<IOrganizationService>(provider);
        var parent = await CreateOrg(orgs, "Top");
        var a = await CreateOrg(orgs, "A", parent.Id);
        var b = await CreateOrg(orgs, "B", parent.Id);
        var c = await CreateOrg(orgs, "C", parent.Id);
        var grandchild = await CreateOrg(orgs, "A1", a.Id);

        // A, B and C are the direct children; A1 sits under A and is not counted. With pageSize 2,
        // page 1 holds A and B and page 2 holds only C, while TotalCount stays 3. The check on C
        // assumes results come back in creation order.
        var page2 = await orgs.ListOrganizationsAsync(page: 2, pageSize: 2, parentOrganizationId: parent.Id);
        Assert.Equal(3, page2.TotalCount);
        Assert.Equal(new[] { "C" }, page2.Organizations.Select(o => o.Name));
        await orgs.DeactivateOrganizationAsync(b.Id);
        // With B inactive, the default listing counts 2 (A, C); includeInactive brings the count
        // back to 3.
        Assert.Equal(2, (await orgs.ListOrganizationsAsync(parentOrganizationId: parent.Id)).TotalCount);
        Assert.Equal(3, (await orgs.ListOrganizationsAsync(parentOrganizationId: parent.Id, includeInactive: true)).TotalCount);

        Assert.Equal(new[] { "A", "B", "C" }, (await orgs.GetChildOrganizationsAsync(parent.Id)).Organizations.Select(o => o.Name));
        // includeAllLevels adds A1 after the direct children, so the direct level comes first.
        Assert.Equal(new[] { "A", "B", "C", "A1" }, (await orgs.GetChildOrganizationsAsync(parent.Id, includeAllLevels: true)).Organizations.Select(o => o.Name));

        Assert.False((await orgs.SetParentOrganizationAsync(parent.Id, grandchild.Id)).Success); // a cycle
        // Moving A1 under C, which is not its descendant, is allowed, and C then lists A1 as its
        // only child.
        Assert.True((await orgs.SetParentOrganizationAsync(grandchild.Id, c.Id)).Success);
        Assert.Equal(new[] { "A1" }, (await orgs.GetChildOrganizationsAsync(c.Id)).Organizations.Select(o => o.Name));
        Assert.True((await orgs.SetParentOrganizationAsync(grandchild.Id, null)).Success);
        Assert.Null((await orgs.GetOrganizationAsync(grandchild.Id)).Organization!.ParentOrganizationId);
        // With A1 detached to the top level, the whole tree under the parent is A, B and C, so the
        // count is 3.
        Assert.Equal(3, (await orgs.GetChildOrganizationsAsync(parent.Id, includeAllLevels: true)).Organizations.Count);

        var userId = await RegisterUser(provider);
        Assert.True((await StandInServer.Get<IUserOrganizationService>(provider).AddUserToOrganizationAsync(userId, a.Id)).Success);
        Assert.Equal(new[] { userId }, (await orgs.GetOrganizationUsersAsync(a.Id)).Users.Select(u => u.Id));
        // Membership does not roll up by default: the parent has no direct users.
        // includeChildOrganizations gathers the user from A.
        Assert.Empty((await orgs.GetOrganizationUsersAsync(parent.Id)).Users);
        Assert.Equal(new[] { userId }, (await orgs.GetOrganizationUsersAsync(parent.Id, includeChildOrganizations: true)).Users.Select(u => u.Id));
    }

    [Fact]
    public async Task User_organizations_add_remove_primary_and_access()
    {
        using var provider = _server.CreateClient();
        var orgs = StandInServer.Get<IOrganizationService>(provider);
        var membership = StandInServer.Get<IUserOrganizationService>(provider);
        var userId = await RegisterUser(provider);
        var first = await CreateOrg(orgs, "First");
        var second = await CreateOrg(orgs, "Second");

        // A repeated add fails and does not create a second membership.
        Assert.True((await membership.AddUserToOrganizationAsync(userId, first.Id)).Success);
        Assert.False((await membership.AddUserToOrganizationAsync(userId, first.Id)).Success); // already a member
        // Setting a primary organization requires membership, so it fails before the user is added
        // to second.
        Assert.False((await membership.SetUserPrimaryOrganizationAsync(userId, second.Id)).Success); // not a member
        Assert.True((await membership.AddUserToOrganizationAsync(userId, second.Id)).Success);
        Assert.True((await membership.SetUserPrimaryOrganizationAsync(userId, second.Id)).Success);
        Assert.True((await membership.RemoveUserFromOrganizationAsync(userId, first.Id)).Success);
        // Removing an existing membership succeeds once; the repeat finds nothing and fails.
        Assert.False((await membership.RemoveUserFromOrganizationAsync(userId, first.Id)).Success);
        Assert.Equal(new[] { second.Id }, (await membership.GetUserOrganizationsAsync(userId)).Organizations.Select(o => o.Id));

        // No roles and no assignments: no access to any service.
        var access = await membership.GetUserServiceAccessAsync(userId);
        // Success is asserted apart from the empty list, so an empty result means no access and
        // not a failed call.
        Assert.True(access.Success, access.Message);
        Assert.Empty(access.ServiceAccess);
    }

    [Fact]
    public async Task User_in_two_organizations_lists_both_with_the_primary_marked()
    {
        using var provider = _server.CreateClient();
        var orgs = StandInServer.Get<IOrganizationService>(provider);
        var membership = StandInServer.Get<IUserOrganizationService>(provider);
        var assignments = StandInServer.Get<IUserAssignmentService>(provider);
        var userId = await RegisterUser(provider);
        var main = await CreateOrg(orgs, "Main");
        var other = await CreateOrg(orgs, "Other");
        await membership.AddUserToOrganizationAsync(userId, other.Id);
        await membership.AddUserToOrganizationAsync(userId, main.Id);
        // Membership is added to other first and main second, so the primary mark comes from this
        // call and not from the order of adding.
        Assert.True((await membership.SetUserPrimaryOrganizationAsync(userId, main.Id)).Success);
        // Service access comes from the user's assignments that name a service.
        await assignments.CreateUserAssignmentAsync(userId, main.Id, "role-main", "Engineer", serviceId: "svc", assignmentType: UserAssignmentType.ServiceRole);
        // This second assignment uses the same service id but a different organization and role
        // id, giving one access entry per organization.
        await assignments.CreateUserAssignmentAsync(userId, other.Id, "role-other", "Advisor", serviceId: "svc", assignmentType: UserAssignmentType.ServiceRole);

        var listed = await membership.GetUserOrganizationsAsync(userId);
        // Both sides are sorted, so the assert does not depend on the order the server returns.
        Assert.Equal(new[] { main.Id, other.Id }.Order(), listed.Organizations.Select(o => o.Id).Order());
        var access = (await membership.GetUserServiceAccessAsync(userId, serviceId: "svc")).ServiceAccess;
        // Each entry carries the organization's id and name, whether it is the primary, and its
        // single role id. Only Main is primary, because of the SetUserPrimaryOrganization call
        // above.
        Assert.Equal(
            new[] { (main.Id, "Main", true, "role-main"), (other.Id, "Other", false, "role-other") }.OrderBy(x => x.Item1),
            access.Select(a => (a.OrganizationId, a.OrganizationName, a.IsPrimaryOrganization, a.Roles.Single())).OrderBy(x => x.Item1));
        // The organizationId filter narrows access to the named organization.
        Assert.Equal(new[] { other.Id }, (await membership.GetUserServiceAccessAsync(userId, organizationId: other.Id)).ServiceAccess.Select(a => a.OrganizationId));
    }

    [Fact]
    public async Task User_assignments_create_update_filter_primary_archive()
    {
        using var provider = _server.CreateClient();
        var orgs = StandInServer.Get<IOrganizationService>(provider);
        var assignments = StandInServer.Get<IUserAssignmentService>(provider);
        var userId = await RegisterUser(provider);
        var org = await CreateOrg(orgs, "Works");
        // A fixed UTC start lets the round-tripped StartDate be compared exactly.
        var start = new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc);

        var position = (await assignments.CreateUserAssignmentAsync(userId, org.Id, "role-1", "Clerk", isPrimary: true, startDate: start, notes: "n")).Assignment!;
        Assert.Equal((userId, org.Id, "role-1", "Clerk", UserAssignmentType.OrganizationPosition, true, start, "n"),
            (position.UserId, position.OrganizationId, position.RoleId, position.PositionTitle, position.AssignmentType, position.IsPrimary, position.StartDate, position.Notes));
        var service = (await assignments.CreateUserAssignmentAsync(userId, org.Id, "role-2", "Operator", serviceId: "svc", assignmentType: UserAssignmentType.ServiceRole, isPrimary: true)).Assignment!;
        // An empty role id is refused.
        Assert.False((await assignments.CreateUserAssignmentAsync(userId, org.Id, "", "No role")).Success);

        // The new primary assignment took the mark from the first; type 0 filters as a type, null not at all.
        Assert.Equal(new[] { (position.Id, false), (service.Id, true) }.OrderBy(x => x.Item1),
            (await assignments.GetUserAssignmentsAsync(userId)).Assignments.Select(a => (a.Id, a.IsPrimary)).OrderBy(x => x.Item1));
        // Filtering by type keeps only the matching assignment.
        Assert.Equal(new[] { position.Id }, (await assignments.GetUserAssignmentsAsync(userId, assignmentType: UserAssignmentType.OrganizationPosition)).Assignments.Select(a => a.Id));
        // The organization-side query filters by type in the same way.
        Assert.Equal(new[] { service.Id }, (await assignments.GetOrganizationAssignmentsAsync(org.Id, assignmentType: UserAssignmentType.ServiceRole)).Assignments.Select(a => a.Id));

        Assert.Equal("Senior clerk", (await assignments.UpdateUserAssignmentAsync(position.Id, positionTitle: "Senior clerk")).Assignment!.PositionTitle);
        // This moves the primary mark back to the position. The next call fails because the
        // assignment does not belong to the given user.
        Assert.True((await assignments.SetPrimaryAssignmentAsync(userId, position.Id)).Success);
        Assert.False((await assignments.SetPrimaryAssignmentAsync("someone-else", position.Id)).Success);
        // The organization holds two assignments. Page 2 with size 1 returns one of them while
        // TotalCount stays 2.
        var page = await assignments.GetOrganizationAssignmentsAsync(org.Id, page: 2, pageSize: 1);
        Assert.Equal((2, 1), (page.TotalCount, page.Assignments.Count));
        Assert.Contains((await assignments.GetUserAssignmentsAsync(userId)).Assignments, a => a.Id == position.Id && a.IsPrimary && a.PositionTitle == "Senior clerk");

        Assert.True((await assignments.DeactivateUserAssignmentAsync(service.Id)).Success);
        Assert.True((await assignments.ArchiveUserAssignmentAsync(position.Id, "left")).Success);
        // The deactivated and the archived assignment are both hidden by default.
        Assert.Empty((await assignments.GetUserAssignmentsAsync(userId)).Assignments);
        // includeInactive brings back the deactivated one only; the archived one needs
        // includeArchived as well.
        Assert.Equal(new[] { service.Id }, (await assignments.GetUserAssignmentsAsync(userId, includeInactive: true)).Assignments.Select(a => a.Id));
        var archived = (await assignments.GetUserAssignmentsAsync(userId, includeInactive: true, includeArchived: true)).Assignments.Single(a => a.Id == position.Id);
        // Archiving records the reason given to ArchiveUserAssignmentAsync.
        Assert.Equal((true, "left"), (archived.IsArchived, archived.ArchiveReason));
        // An unknown assignment id gives a failed result and does not throw.
        Assert.False((await assignments.DeactivateUserAssignmentAsync("missing")).Success);
    }
}
