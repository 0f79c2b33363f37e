/*
 * Exercises IDepartmentService through a provider from the shared StandInServer fixture. Each test
 * first creates its own organization, so department lists, roots and hierarchies hold only that
 * test's departments. The first test checks a department's fields through create, get and update,
 * then the order and paging of lists, activation, staff found through a user assignment, and that
 * delete needs forceDelete while staff remain. The second builds a three-level tree and checks
 * children, roots, the hierarchy order, the path from root to leaf, a refused cycle, a move, and
 * that a parent with children cannot be deleted.
 */
using AuthClient.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace AuthClient.Tests;

public class DepartmentTests : IClassFixture<StandInServer>
{
    private readonly StandInServer _server;

    public DepartmentTests(StandInServer server) => _server = server;

    /// <summary>
    /// Creates an organization with a unique code on every call and returns its id; if creation
    /// fails, the test fails with the server's message.
    /// </summary>
    private static async Task<string> CreateOrg(ServiceProvider provider)
    {
        var created = await StandInServer.Get<IOrganizationService>(provider).CreateOrganizationAsync($"org-{Guid.NewGuid():N}", "Org", null);
        Assert.True(created.Success, created.Message);
        return created.Organization!.Id;
    }

    /// <summary>
    /// The upper-cased name becomes the code and the name the display name, while parentId and
    /// order become the parent department and the sort order.
    /// </summary>
    private static async Task<string> CreateDept(IDepartmentService departments, string orgId, string name, string? parentId = null, int order = 0)
    {
        var created = await departments.CreateDepartmentAsync(orgId, name.ToUpperInvariant(), name, null, parentId, order);
        Assert.True(created.Success, created.Message);
        return created.Department!.Id;
    }

    [Fact]
    public async Task Department_create_get_update_activate_list_users_delete()
    {
        using var provider = _server.CreateClient();
        var departments = StandInServer.Get<IDepartmentService>(provider);
        var orgId = await CreateOrg(provider);

        var created = (await departments.CreateDepartmentAsync(orgId, "FIN", "Finance", "Money", sortOrder: 2, counterpartyId: "cp-1",
            isPublic: false, externalCode: "X1", email: "fin@x", phone: "123", address: "Main st")).Department!;
        var got = (await departments.GetDepartmentAsync(created.Id)).Department!;
        // The tuple pins every stored field, including a null parent and IsActive set to true on a
        // new department.
        Assert.Equal((orgId, "FIN", "Finance", "Money", (string?)null, 2, "cp-1", false, "X1", "fin@x", "123", "Main st", true),
            (got.OrganizationId, got.Code, got.Name, got.Description, got.ParentDepartmentId, got.DisplayOrder, got.CounterpartyId, got.IsPublic, got.ExternalCode, got.Email, got.Phone, got.Address, got.IsActive));

        // The update changes code, name, sort order and counterparty, and the get after it checks
        // that the counterparty was stored and not only returned in the reply.
        var updated = (await departments.UpdateDepartmentAsync(created.Id, "FIN2", "Finance 2", null, sortOrder: 1, counterpartyId: "cp-2")).Department!;
        Assert.Equal(("FIN2", "Finance 2", 1, "cp-2"), (updated.Code, updated.Name, updated.DisplayOrder, updated.CounterpartyId));
        Assert.Equal("cp-2", (await departments.GetDepartmentAsync(created.Id)).Department!.CounterpartyId);
        // A null code and name leave the stored ones.
        updated = (await departments.UpdateDepartmentAsync(created.Id, null, null, "Books", sortOrder: 1, counterpartyId: "cp-2")).Department!;
        Assert.Equal(("FIN2", "Finance 2", "Books"), (updated.Code, updated.Name, updated.Description));

        var other = await CreateDept(departments, orgId, "Audit", order: 5);
        // Lists follow display order, so Finance 2 with order 1 comes before Audit with order 5.
        Assert.Equal(new[] { "Finance 2", "Audit" }, (await departments.ListDepartmentsAsync(orgId)).Departments.Select(d => d.Name));
        // With two departments and one per page, page 2 holds only Audit while TotalCount stays 2.
        var page2 = await departments.ListDepartmentsAsync(orgId, page: 2, pageSize: 1);
        Assert.Equal(2, page2.TotalCount);
        Assert.Equal(new[] { other }, page2.Departments.Select(d => d.Id));
        // A deactivated department leaves the default list but is counted once includeInactive is
        // true.
        Assert.True((await departments.DeactivateDepartmentAsync(other)).Success);
        Assert.Equal(1, (await departments.ListDepartmentsAsync(orgId)).TotalCount);
        Assert.Equal(2, (await departments.ListDepartmentsAsync(orgId, includeInactive: true)).TotalCount);
        Assert.True((await departments.ActivateDepartmentAsync(other)).Success);
        Assert.True((await departments.GetDepartmentAsync(other)).Department!.IsActive);

        // The slice keeps the first 16 characters: the six-character prefix plus ten hex digits of
        // a fresh Guid, which keeps the username unique across runs.
        var name = $"staff-{Guid.NewGuid():N}"[..16];
        var userId = (await StandInServer.Get<IUserRegistrationService>(provider).RegisterUserAsync(name, $"{name}@x", "Secret#123")).User!.Id;
        var assignments = StandInServer.Get<IUserAssignmentService>(provider);
        // The assignment links the user to the first department as the user's primary one, and
        // GetDepartmentUsersAsync reports that as IsPrimaryAssignment.
        await assignments.CreateUserAssignmentAsync(userId, orgId, "role-1", "Accountant", departmentId: created.Id, isPrimary: true);
        var users = await departments.GetDepartmentUsersAsync(created.Id);
        Assert.Equal(new[] { (userId, name, "Accountant", true, true) },
            users.Users.Select(u => (u.UserId, u.Username, u.PositionTitle, u.IsActive, u.IsPrimaryAssignment)));
        // The department has one user, so page 2 of size 1 is empty while TotalCount still reports
        // 1.
        var emptyPage = await departments.GetDepartmentUsersAsync(created.Id, page: 2, pageSize: 1);
        Assert.Equal((1, 0), (emptyPage.TotalCount, emptyPage.Users.Count));

        Assert.False((await departments.DeleteDepartmentAsync(created.Id)).Success); // has staff
        // forceDelete removes the department despite its staff; after that, get and activate both
        // fail for its id.
        Assert.True((await departments.DeleteDepartmentAsync(created.Id, forceDelete: true)).Success);
        Assert.False((await departments.GetDepartmentAsync(created.Id)).Success);
        Assert.False((await departments.ActivateDepartmentAsync(created.Id)).Success);
    }

    [Fact]
    public async Task Department_tree_of_three_levels_gives_children_hierarchy_and_path()
    {
        using var provider = _server.CreateClient();
        var departments = StandInServer.Get<IDepartmentService>(provider);
        var orgId = await CreateOrg(provider);
        // Root has no parent, Sales with order 2 and IT with order 1 sit under it, and Dev sits
        // under IT.
        var root = await CreateDept(departments, orgId, "Root");
        var sales = await CreateDept(departments, orgId, "Sales", root, order: 2);
        var it = await CreateDept(departments, orgId, "IT", root, order: 1);
        var dev = await CreateDept(departments, orgId, "Dev", it);

        Assert.Equal(new[] { root }, (await departments.GetRootDepartmentsAsync(orgId)).Departments.Select(d => d.Id));
        // Children come back in display order, so IT comes first even though it was created after
        // Sales.
        Assert.Equal(new[] { it, sales }, (await departments.GetChildDepartmentsAsync(root)).Departments.Select(d => d.Id));
        Assert.Equal(new[] { dev }, (await departments.GetChildDepartmentsAsync(it)).Departments.Select(d => d.Id));
        // The hierarchy lists each department followed by its subtree, with children in display
        // order: Root, IT, Dev, Sales.
        Assert.Equal(new[] { root, it, dev, sales }, (await departments.GetDepartmentHierarchyAsync(orgId)).Departments.Select(d => d.Id));
        var path = await departments.GetDepartmentPathAsync(dev);
        // The path runs from the root down to the department itself, so a department on the third
        // level has three entries.
        Assert.Equal(3, path.TotalCount);
        Assert.Equal(new[] { root, it, dev }, path.Departments.Select(d => d.Id));

        // Moving a department under its own descendant is refused; moving it elsewhere changes the path.
        Assert.False((await departments.UpdateDepartmentAsync(it, "IT", "IT", null, dev)).Success);
        // Dev moves under Sales; its path then runs through Sales, and IT is left with no
        // children.
        Assert.True((await departments.UpdateDepartmentAsync(dev, "DEV", "Dev", null, sales)).Success);
        Assert.Equal(new[] { root, sales, dev }, (await departments.GetDepartmentPathAsync(dev)).Departments.Select(d => d.Id));
        Assert.Empty((await departments.GetChildDepartmentsAsync(it)).Departments);
        Assert.False((await departments.DeleteDepartmentAsync(root)).Success); // has children
    }
}
