// Stand-in for the authorization server: EmployeeService, in memory.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class EmployeeServiceImpl : EmployeeService.EmployeeServiceBase
{
    private readonly Store _store;

    public EmployeeServiceImpl(Store store)
    {
        _store = store;
    }

    public override Task<EmployeeResponse> CreateEmployee(CreateEmployeeRequest request, ServerCallContext context)
    {
        if (!_store.Persons.ContainsKey(request.PersonId))
            return Task.FromResult(Failed($"Person {request.PersonId} not found"));
        if (request.OrganizationId == "")
            return Task.FromResult(Failed("Organization is required"));
        if (request.PositionId != "" && !_store.Positions.ContainsKey(request.PositionId))
            return Task.FromResult(Failed($"Position {request.PositionId} not found"));

        // "" and hire_date 0 are stored as not given; a new employee is Active (0).
        var employee = new EmployeeDto
        {
            Id = Store.NewId(),
            PersonId = request.PersonId,
            OrganizationId = request.OrganizationId,
            DepartmentId = request.DepartmentId,
            PositionId = request.PositionId,
            HireDate = request.HireDate,
            EmployeeNumber = request.EmployeeNumber,
            Notes = request.Notes,
            EmployeeStatus = 0,
            IsActive = true,
            CreateDate = Store.Now()
        };
        _store.Employees[employee.Id] = employee;
        return Task.FromResult(new EmployeeResponse { Success = true, Message = "Employee created", Employee = employee });
    }

    public override Task<EmployeeResponse> GetEmployee(GetEmployeeRequest request, ServerCallContext context) =>
        Task.FromResult(_store.Employees.TryGetValue(request.EmployeeId, out var employee)
            ? new EmployeeResponse { Success = true, Message = "Employee found", Employee = employee }
            : Failed($"Employee {request.EmployeeId} not found"));

    public override Task<EmployeeResponse> UpdateEmployee(UpdateEmployeeRequest request, ServerCallContext context)
    {
        if (!_store.Employees.TryGetValue(request.EmployeeId, out var employee))
            return Task.FromResult(Failed($"Employee {request.EmployeeId} not found"));
        if (request.PositionId != "" && !_store.Positions.ContainsKey(request.PositionId))
            return Task.FromResult(Failed($"Position {request.PositionId} not found"));

        // "" strings and an unset employee_status leave the value unchanged.
        if (request.DepartmentId != "") employee.DepartmentId = request.DepartmentId;
        if (request.PositionId != "") employee.PositionId = request.PositionId;
        if (request.EmployeeNumber != "") employee.EmployeeNumber = request.EmployeeNumber;
        if (request.Notes != "") employee.Notes = request.Notes;
        if (request.HasEmployeeStatus)
        {
            employee.EmployeeStatus = request.EmployeeStatus;
            employee.IsActive = request.EmployeeStatus != Store.EmployeeTerminated;
        }
        employee.ModifyDate = Store.Now();
        return Task.FromResult(new EmployeeResponse { Success = true, Message = "Employee updated", Employee = employee });
    }

    public override Task<TerminateEmployeeResponse> TerminateEmployee(TerminateEmployeeRequest request, ServerCallContext context)
    {
        if (!_store.Employees.TryGetValue(request.EmployeeId, out var employee))
            return Task.FromResult(new TerminateEmployeeResponse { Success = false, Message = $"Employee {request.EmployeeId} not found" });

        // Idempotent: a repeated call (the client retries it) leaves the same terminated employee.
        employee.EmployeeStatus = Store.EmployeeTerminated;
        employee.IsActive = false;
        employee.TerminationReason = request.TerminationReason;
        employee.TerminationDate = request.TerminationDate > 0 ? request.TerminationDate : Store.Now();
        employee.ModifyDate = Store.Now();
        return Task.FromResult(new TerminateEmployeeResponse { Success = true, Message = "Employee terminated" });
    }

    public override Task<DeleteEmployeeResponse> DeleteEmployee(DeleteEmployeeRequest request, ServerCallContext context) =>
        Task.FromResult(_store.Employees.TryRemove(request.EmployeeId, out _)
            ? new DeleteEmployeeResponse { Success = true, Message = "Employee deleted" }
            : new DeleteEmployeeResponse { Success = false, Message = $"Employee {request.EmployeeId} not found" });

    public override Task<ListEmployeesResponse> ListEmployees(ListEmployeesRequest request, ServerCallContext context)
    {
        var matches = Matching(request.OrganizationId, request.DepartmentId, request.IncludeTerminated);
        var response = new ListEmployeesResponse { TotalCount = matches.Count };
        response.Employees.AddRange(Store.Page(matches, request.Page, request.PageSize));
        return Task.FromResult(response);
    }

    public override Task<ListEmployeesResponse> GetEmployeesByOrganization(GetEmployeesByOrganizationRequest request, ServerCallContext context) =>
        Task.FromResult(All(Matching(request.OrganizationId, "", request.IncludeTerminated)));

    public override Task<ListEmployeesResponse> GetEmployeesByDepartment(GetEmployeesByDepartmentRequest request, ServerCallContext context) =>
        Task.FromResult(All(Matching("", request.DepartmentId, request.IncludeTerminated)));

    /// <summary>
    /// Employees of the organization and department ("" = any), terminated ones only when asked,
    /// ordered by employee number.
    /// </summary>
    private List<EmployeeDto> Matching(string organizationId, string departmentId, bool includeTerminated) =>
        _store.Employees.Values
            .Where(e => organizationId == "" || e.OrganizationId == organizationId)
            .Where(e => departmentId == "" || e.DepartmentId == departmentId)
            .Where(e => includeTerminated || e.EmployeeStatus != Store.EmployeeTerminated)
            .OrderBy(e => e.EmployeeNumber).ThenBy(e => e.Id)
            .ToList();

    private static ListEmployeesResponse All(List<EmployeeDto> employees)
    {
        var response = new ListEmployeesResponse { TotalCount = employees.Count };
        response.Employees.AddRange(employees);
        return response;
    }

    private static EmployeeResponse Failed(string message) => new() { Success = false, Message = message };
}
