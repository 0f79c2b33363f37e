namespace AuthClient.Services.Interfaces;

using AuthClient.Models.Responses;
using AuthClient.Models.Employee;

/// <summary>
/// Service interface for managing employees in the DORDEMEX ecosystem.
/// </summary>
public interface IEmployeeService
{
    /// <summary>
    /// Creates a new employee.
    /// </summary>
    Task<EmployeeResult> CreateEmployeeAsync(
        string personId,
        string organizationId,
        string? departmentId = null,
        string? positionId = null,
        DateTime? hireDate = null,
        string? employeeNumber = null,
        string? notes = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets an employee by its ID.
    /// </summary>
    Task<EmployeeResult> GetEmployeeAsync(
        string employeeId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing employee.
    /// </summary>
    Task<EmployeeResult> UpdateEmployeeAsync(
        string employeeId,
        string? departmentId = null,
        string? positionId = null,
        EmployeeStatus? employeeStatus = null,
        string? employeeNumber = null,
        string? notes = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Terminates an employee.
    /// </summary>
    Task<OperationResult> TerminateEmployeeAsync(
        string employeeId,
        string terminationReason,
        DateTime? terminationDate = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes an employee.
    /// </summary>
    Task<OperationResult> DeleteEmployeeAsync(
        string employeeId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists employees with optional filtering.
    /// </summary>
    Task<EmployeesListResult> ListEmployeesAsync(
        int page = 1,
        int pageSize = 50,
        string? organizationId = null,
        string? departmentId = null,
        bool includeTerminated = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets employees by organization.
    /// </summary>
    Task<EmployeesListResult> GetEmployeesByOrganizationAsync(
        string organizationId,
        bool includeTerminated = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets employees by department.
    /// </summary>
    Task<EmployeesListResult> GetEmployeesByDepartmentAsync(
        string departmentId,
        bool includeTerminated = false,
        CancellationToken cancellationToken = default);
}
