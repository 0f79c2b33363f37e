/*
 * Checks positions through IPositionService: creation with a unique code, lookup by id and code,
 * partial update, filters by category, level and organization, and deletion. A second test ties
 * the employee count to IEmployeeService hiring and termination. A third checks that a create
 * whose reply is dropped is not resent.
 */
using AuthClient.Services.Interfaces;

namespace AuthClient.Tests;

public class PositionTests : IClassFixture<StandInServer>
{
    private readonly StandInServer _server;

    public PositionTests(StandInServer server) => _server = server;

    [Fact]
    public async Task Position_create_get_update_list_delete()
    {
        using var provider = _server.CreateClient();
        var positions = StandInServer.Get<IPositionService>(provider);

        // Level 2 and a minimum salary are given here, so the update below can show they are kept.
        var dev = await positions.CreatePositionAsync("Developer", "Software developer", "DEV", category: "IT", level: 2, minSalary: 1000m);
        Assert.True(dev.Success, dev.Message);
        await positions.CreatePositionAsync("Lead", "Team lead", "LEAD", category: "IT", level: 3);
        await positions.CreatePositionAsync("Accountant", "Accountant", "ACC", category: "Finance", level: 2);
        // A code already used is refused, whatever the other fields are.
        Assert.False((await positions.CreatePositionAsync("Dup", "Dup", "DEV")).Success);
        Assert.Equal(dev.Position!.Id, (await positions.GetPositionByCodeAsync("DEV")).Position!.Id);

        // Level and salaries not given stay; a given max salary is set.
        await positions.UpdatePositionAsync(dev.Position.Id, title: "Senior developer", maxSalary: 3000m);
        var got = (await positions.GetPositionAsync(dev.Position.Id)).Position!;
        // The title and max salary change; level and min salary keep their values from creation.
        Assert.Equal(("Senior developer", 2, 1000m, 3000m), (got.Title, got.Level, got.MinSalary, got.MaxSalary));

        // Both filters apply together, and only the level 3 IT position matches.
        var list = await positions.ListPositionsAsync(category: "IT", level: 3);
        Assert.Equal("LEAD", Assert.Single(list.Positions).Code);
        Assert.Equal(2, (await positions.GetPositionsByCategoryAsync("IT")).Positions.Count);
        // Positions from different categories share level 2. The codes are sorted, so the server's
        // order does not matter.
        Assert.Equal(new[] { "ACC", "DEV" }, (await positions.GetPositionsByLevelAsync(2)).Positions.Select(p => p.Code).OrderBy(c => c));

        // The organization filter goes through the position's department.
        var organization = (await StandInServer.Get<IOrganizationService>(provider).CreateOrganizationAsync("POS-ORG", "Org", "")).Organization!;
        var department = (await StandInServer.Get<IDepartmentService>(provider).CreateDepartmentAsync(organization.Id, "POS-DEP", "Dep", "")).Department!;
        await positions.CreatePositionAsync("Architect", "Architect", "ARCH", departmentId: department.Id);
        // The architect has no organization of its own, only a department. The organization filter
        // still finds it through that department.
        Assert.Equal("ARCH", Assert.Single((await positions.ListPositionsAsync(organizationId: organization.Id)).Positions).Code);

        Assert.True((await positions.DeletePositionAsync(dev.Position.Id)).Success);
        Assert.False((await positions.GetPositionAsync(dev.Position.Id)).Success);
        // After deletion the employee count for the id also fails, not just Get.
        Assert.False((await positions.GetEmployeeCountAsync(dev.Position.Id)).Success);
    }

    [Fact]
    public async Task An_employee_hired_into_a_position_counts_until_terminated()
    {
        using var provider = _server.CreateClient();
        var positions = StandInServer.Get<IPositionService>(provider);
        var employees = StandInServer.Get<IEmployeeService>(provider);
        var person = await StandInServer.Get<IPersonService>(provider).CreatePersonAsync("Olga", "Petrova");
        var position = (await positions.CreatePositionAsync("Tester", "Tester", "QA")).Position!;
        // A new position starts with no employees.
        Assert.Equal(0, (await positions.GetEmployeeCountAsync(position.Id)).EmployeeCount);

        var hired = await employees.CreateEmployeeAsync(person.Person!.Id, "org-1", positionId: position.Id);
        Assert.Equal(1, (await positions.GetEmployeeCountAsync(position.Id)).EmployeeCount);

        await employees.TerminateEmployeeAsync(hired.Employee!.Id, "left");
        // Terminating the employee drops the count back to 0, so only current employees are
        // counted.
        Assert.Equal(0, (await positions.GetEmployeeCountAsync(position.Id)).EmployeeCount);
    }

    [Fact]
    public async Task A_create_whose_reply_is_lost_is_not_sent_again()
    {
        // The first CreatePosition reply is dropped, and calls counts the requests the server
        // received.
        using var provider = _server.CreateClientLosingFirstReply("CreatePosition", out var calls);
        var positions = StandInServer.Get<IPositionService>(provider);

        await Assert.ThrowsAnyAsync<Exception>(() => positions.CreatePositionAsync("Lost", "Lost reply", "LOST"));
        Assert.Equal(1, calls.Value);
        // The create reached the server once, and the position is stored even though the client
        // saw an exception.
        Assert.True((await positions.GetPositionByCodeAsync("LOST")).Success);
    }
}
