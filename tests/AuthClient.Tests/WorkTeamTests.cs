/*
 * Exercises IWorkTeamService against the shared StandInServer fixture: creating, reading,
 * updating, listing and deleting work teams, building a parent/child hierarchy, and calls whose
 * reply is dropped. Each test keeps its data under its own organization id, so server state shared
 * across the class does not leak between tests. The last test uses CreateClientLosingFirstReply,
 * which hands back a call counter for the named method, to check that a create or delete is not
 * resent.
 */
using AuthClient.Services.Interfaces;

namespace AuthClient.Tests;

public class WorkTeamTests : IClassFixture<StandInServer>
{
    private readonly StandInServer _server;

    public WorkTeamTests(StandInServer server) => _server = server;

    [Fact]
    public async Task WorkTeam_create_get_update_list_delete()
    {
        using var provider = _server.CreateClient();
        var teams = StandInServer.Get<IWorkTeamService>(provider);

        var alpha = await teams.CreateWorkTeamAsync("Alpha", "A", "org-w", displayOrder: 1);
        Assert.True(alpha.Success, alpha.Message);
        // Code A is already taken in org-w, yet the same code succeeds in org-x below, so codes
        // are unique per organization.
        Assert.False((await teams.CreateWorkTeamAsync("Alpha again", "A", "org-w")).Success);
        // An end date in the past makes the team count as completed.
        var done = (await teams.CreateWorkTeamAsync("Done", "D", "org-w", displayOrder: 2, endDate: DateTime.UtcNow.AddDays(-1))).WorkTeam!;
        await teams.CreateWorkTeamAsync("Other org", "A", "org-x");
        Assert.Equal(alpha.WorkTeam!.Id, (await teams.GetWorkTeamByCodeAsync("A", "org-w")).WorkTeam!.Id);
        Assert.True(done.IsCompleted);

        // Display order and dates not given stay; a given name is set.
        await teams.UpdateWorkTeamAsync(alpha.WorkTeam.Id, name: "Alpha team");
        var got = (await teams.GetWorkTeamAsync(alpha.WorkTeam.Id)).WorkTeam!;
        Assert.Equal(("Alpha team", 1, (DateTime?)null), (got.Name, got.DisplayOrder, got.EndDate));
        // An update stamps ModifyDate.
        Assert.NotNull(got.ModifyDate);

        // Without includeCompleted, the list leaves out the completed team D.
        Assert.Equal(new[] { "A" }, (await teams.ListWorkTeamsAsync(organizationId: "org-w")).WorkTeams.Select(t => t.Code));
        // With completed teams included, org-w has two teams. At one per page, page 2 holds D, so
        // Alpha sorts before it.
        var withCompleted = await teams.ListWorkTeamsAsync(page: 2, pageSize: 1, organizationId: "org-w", includeCompleted: true);
        Assert.Equal((2, "D"), (withCompleted.TotalCount, Assert.Single(withCompleted.WorkTeams).Code));
        Assert.Equal(2, (await teams.GetWorkTeamsByOrganizationAsync("org-w", includeCompleted: true)).WorkTeams.Count);

        // After a successful delete, reading the same id fails.
        Assert.True((await teams.DeleteWorkTeamAsync(got.Id)).Success);
        Assert.False((await teams.GetWorkTeamAsync(got.Id)).Success);
    }

    [Fact]
    public async Task A_three_level_work_team_hierarchy()
    {
        using var provider = _server.CreateClient();
        var teams = StandInServer.Get<IWorkTeamService>(provider);
        var root = (await teams.CreateWorkTeamAsync("Root", "R", "org-h")).WorkTeam!;
        var child = (await teams.CreateWorkTeamAsync("Child", "C", "org-h", parentWorkTeamId: root.Id)).WorkTeam!;
        var grandchild = (await teams.CreateWorkTeamAsync("Grandchild", "G", "org-h", parentWorkTeamId: child.Id)).WorkTeam!;
        // A created team reports its parent's name and that it is a child team.
        Assert.Equal(("Child", true), (grandchild.ParentWorkTeamName, grandchild.IsChildWorkTeam));
        // A parent id that does not exist makes the create fail.
        Assert.False((await teams.CreateWorkTeamAsync("Orphan", "O", "org-h", parentWorkTeamId: "no-such-team")).Success);

        var hierarchy = await teams.GetWorkTeamHierarchyAsync(root.Id);
        // ChildWorkTeamsCount counts only direct children: root has the child but not the
        // grandchild.
        Assert.Equal((root.Id, 1), (hierarchy.WorkTeam!.Id, hierarchy.WorkTeam.ChildWorkTeamsCount));
        // The hierarchy lists every descendant, child before grandchild, and maxDepth 1 stops at
        // direct children.
        Assert.Equal(new[] { child.Id, grandchild.Id }, hierarchy.ChildWorkTeams.Select(t => t.Id));
        Assert.Equal(new[] { child.Id }, (await teams.GetWorkTeamHierarchyAsync(root.Id, maxDepth: 1)).ChildWorkTeams.Select(t => t.Id));
        Assert.Single((await teams.GetChildWorkTeamsAsync(root.Id)).WorkTeams);
        // The recursive flag adds the grandchild to the one direct child.
        Assert.Equal(2, (await teams.GetChildWorkTeamsAsync(root.Id, recursive: true)).WorkTeams.Count);
        Assert.Equal(new[] { "R" }, (await teams.GetWorkTeamsByOrganizationAsync("org-h", onlyRootWorkTeams: true)).WorkTeams.Select(t => t.Code));

        // A team with children is not deleted; a team cannot move under its own descendant.
        Assert.False((await teams.DeleteWorkTeamAsync(root.Id)).Success);
        // Moving root under its grandchild would form a cycle, so the update is refused.
        Assert.False((await teams.UpdateWorkTeamAsync(root.Id, parentWorkTeamId: grandchild.Id)).Success);
    }

    [Fact]
    public async Task A_create_or_delete_whose_reply_is_lost_is_not_sent_again()
    {
        // The server performs CreateWorkTeam but the client never receives the reply; calls counts
        // how often the server saw the method.
        using var provider = _server.CreateClientLosingFirstReply("CreateWorkTeam", out var calls);
        var teams = StandInServer.Get<IWorkTeamService>(provider);

        await Assert.ThrowsAnyAsync<Exception>(() => teams.CreateWorkTeamAsync("Lost", "L", "org-lost"));
        // A count of one means no retry was sent, and the lookup by code shows the team was
        // created anyway.
        Assert.Equal(1, calls.Value);
        var team = (await teams.GetWorkTeamByCodeAsync("L", "org-lost")).WorkTeam!;

        // The out argument rebinds calls to the new client's counter for DeleteWorkTeam.
        using var deleting = _server.CreateClientLosingFirstReply("DeleteWorkTeam", out calls);
        await Assert.ThrowsAnyAsync<Exception>(() => StandInServer.Get<IWorkTeamService>(deleting).DeleteWorkTeamAsync(team.Id));
        Assert.Equal(1, calls.Value);
    }
}
