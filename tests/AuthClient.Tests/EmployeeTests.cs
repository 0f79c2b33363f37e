/*
 * Exercises IEmployeeService through a provider from the shared StandInServer fixture. Each test
 * first creates a person through IPersonService, because an employee must refer to an existing
 * person id. One test takes an employee through create, partial update, termination, the listing
 * filters and delete. Another checks that an update without a status keeps a terminated employee
 * terminated. The last uses clients whose first reply to CreateEmployee or DeleteEmployee is lost,
 * and expects each request to be sent only once.
 */
using AuthClient.Models.Employee;
using AuthClient.Services.Interfaces;

namespace AuthClient.Tests;

public class EmployeeTests : IClassFixture<StandInServer>
{
    private readonly StandInServer _server;

    public EmployeeTests(StandInServer server) => _server = server;

    [Fact]
    public async Task Employee_create_get_update_terminate_list_delete()
    {
        using var provider = _server.CreateClient();
        var employees = StandInServer.Get<IEmployeeService>(provider);
        var person = (await StandInServer.Get<IPersonService>(provider).CreatePersonAsync("Sergey", "Orlov")).Person!;
        var hireDate = new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc);

        // The same person gets three employee records: two in org-a in different departments and
        // one in org-b, which the listing checks below count.
        var created = await employees.CreateEmployeeAsync(person.Id, "org-a", departmentId: "dep-1", hireDate: hireDate, employeeNumber: "E1");
        Assert.True(created.Success, created.Message);
        var stays = (await employees.CreateEmployeeAsync(person.Id, "org-a", departmentId: "dep-2", employeeNumber: "E2")).Employee!;
        await employees.CreateEmployeeAsync(person.Id, "org-b", departmentId: "dep-1", employeeNumber: "E3");
        // An unknown person id yields an unsuccessful reply and not an exception.
        Assert.False((await employees.CreateEmployeeAsync("no-such-person", "org-a")).Success);

        // Only department and notes are sent; the get below shows that number, hire date and
        // status were kept.
        await employees.UpdateEmployeeAsync(created.Employee!.Id, departmentId: "dep-2", notes: "moved");
        var got = (await employees.GetEmployeeAsync(created.Employee.Id))!.Employee!;
        Assert.Equal(("dep-2", "moved", "E1", hireDate, EmployeeStatus.Active), (got.DepartmentId, got.Notes, got.EmployeeNumber, got.HireDate, got.EmployeeStatus));

        Assert.True((await employees.TerminateEmployeeAsync(got.Id, "contract ended")).Success);
        got = (await employees.GetEmployeeAsync(got.Id))!.Employee!;
        Assert.Equal((EmployeeStatus.Terminated, "contract ended"), (got.EmployeeStatus, got.TerminationReason));
        Assert.NotNull(got.TerminationDate);

        // Terminated employees are left out by default, so only E2, the one still active in org-a,
        // is listed, and the org-b record never appears.
        Assert.Equal(stays.Id, Assert.Single((await employees.ListEmployeesAsync(organizationId: "org-a")).Employees).Id);
        // Once terminated employees are included, org-a has two, and with one per page, page 1
        // holds one of them.
        var withTerminated = await employees.ListEmployeesAsync(page: 1, pageSize: 1, organizationId: "org-a", includeTerminated: true);
        Assert.Equal((2, 1), (withTerminated.TotalCount, withTerminated.Employees.Count));
        Assert.Equal(2, (await employees.GetEmployeesByOrganizationAsync("org-a", includeTerminated: true)).TotalCount);
        // E1 moved to dep-2 but is terminated, so the default department query returns only E2.
        Assert.Equal(new[] { "E2" }, (await employees.GetEmployeesByDepartmentAsync("dep-2")).Employees.Select(e => e.EmployeeNumber));

        Assert.True((await employees.DeleteEmployeeAsync(got.Id)).Success);
        Assert.False((await employees.GetEmployeeAsync(got.Id))!.Success);
    }

    [Fact]
    public async Task A_terminated_employee_stays_terminated_after_an_update_without_status()
    {
        using var provider = _server.CreateClient();
        var employees = StandInServer.Get<IEmployeeService>(provider);
        var person = (await StandInServer.Get<IPersonService>(provider).CreatePersonAsync("Maria", "Kozlova")).Person!;
        var employee = (await employees.CreateEmployeeAsync(person.Id, "org-t")).Employee!;
        await employees.TerminateEmployeeAsync(employee.Id, "left");

        // The notes change while the status stays Terminated; only setting the status explicitly
        // brings it back to Active.
        var updated = await employees.UpdateEmployeeAsync(employee.Id, notes: "archived");
        Assert.Equal((EmployeeStatus.Terminated, "archived"), (updated.Employee!.EmployeeStatus, updated.Employee.Notes));
        updated = await employees.UpdateEmployeeAsync(employee.Id, employeeStatus: EmployeeStatus.Active);
        Assert.Equal(EmployeeStatus.Active, updated.Employee!.EmployeeStatus);
    }

    [Fact]
    public async Task A_create_or_delete_whose_reply_is_lost_is_not_sent_again()
    {
        using var provider = _server.CreateClientLosingFirstReply("CreateEmployee", out var calls);
        var employees = StandInServer.Get<IEmployeeService>(provider);
        var person = (await StandInServer.Get<IPersonService>(provider).CreatePersonAsync("Lost", "Reply")).Person!;

        await Assert.ThrowsAnyAsync<Exception>(() => employees.CreateEmployeeAsync(person.Id, "org-lost"));
        // Exactly one CreateEmployee request went out and exactly one employee exists, so the
        // client did not resend the create after the failed reply.
        Assert.Equal(1, calls.Value);
        var employee = Assert.Single((await employees.ListEmployeesAsync(organizationId: "org-lost")).Employees);

        // The same check for delete on a second client; calls is reassigned to that client's
        // counter.
        using var deleting = _server.CreateClientLosingFirstReply("DeleteEmployee", out calls);
        await Assert.ThrowsAnyAsync<Exception>(() => StandInServer.Get<IEmployeeService>(deleting).DeleteEmployeeAsync(employee.Id));
        Assert.Equal(1, calls.Value);
    }
}
