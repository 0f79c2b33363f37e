// Stand-in for the authorization server: DepartmentService, in memory. Departments live in
// Store.Departments; a department's staff are the users with an assignment in it
// (Store.UserAssignments).
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class DepartmentServiceImpl : DepartmentService.DepartmentServiceBase
{
    private readonly Store _store;

    public DepartmentServiceImpl(Store store)
    {
        _store = store;
    }

    public override Task<CreateDepartmentResponse> CreateDepartment(CreateDepartmentRequest request, ServerCallContext context)
    {
        if (request.OrganizationId == "" || string.IsNullOrWhiteSpace(request.Code) || string.IsNullOrWhiteSpace(request.Name))
        {
            return Task.FromResult(new CreateDepartmentResponse { Success = false, Message = "Organization, code and name are required" });
        }
        if (!_store.Organizations.ContainsKey(request.OrganizationId))
        {
            return Task.FromResult(new CreateDepartmentResponse { Success = false, Message = "Organization not found" });
        }
        if (CodeTaken(request.OrganizationId, request.Code, null))
        {
            return Task.FromResult(new CreateDepartmentResponse { Success = false, Message = $"Department code '{request.Code}' is taken" });
        }
        if (request.ParentDepartmentId != "" && !InOrganization(request.ParentDepartmentId, request.OrganizationId))
        {
            return Task.FromResult(new CreateDepartmentResponse { Success = false, Message = "Parent department not found in the organization" });
        }

        var department = new DepartmentDto
        {
            Id = Store.NewId(),
            OrganizationId = request.OrganizationId,
            Code = request.Code,
            Name = request.Name,
            Description = request.Description,
            ParentDepartmentId = request.ParentDepartmentId,
            DisplayOrder = request.DisplayOrder,
            CounterpartyId = request.CounterpartyId,
            IsPublic = request.IsPublic,
            ExternalCode = request.ExternalCode,
            Email = request.Email,
            Phone = request.Phone,
            Address = request.Address,
            IsActive = true,
            CreateDate = Store.Now()
        };
        _store.Departments[department.Id] = department;
        return Task.FromResult(new CreateDepartmentResponse { Success = true, Message = "Department created", Department = department.Clone() });
    }

    public override Task<GetDepartmentResponse> GetDepartment(GetDepartmentRequest request, ServerCallContext context)
    {
        return Task.FromResult(_store.Departments.TryGetValue(request.DepartmentId, out var department)
            ? new GetDepartmentResponse { Success = true, Message = "Department found", Department = department.Clone() }
            : new GetDepartmentResponse { Success = false, Message = "Department not found" });
    }

    public override Task<UpdateDepartmentResponse> UpdateDepartment(UpdateDepartmentRequest request, ServerCallContext context)
    {
        if (!_store.Departments.TryGetValue(request.DepartmentId, out var department))
        {
            return Task.FromResult(new UpdateDepartmentResponse { Success = false, Message = "Department not found" });
        }
        // An empty code or name keeps the stored one.
        var code = request.Code == "" ? department.Code : request.Code;
        if (CodeTaken(department.OrganizationId, code, department.Id))
        {
            return Task.FromResult(new UpdateDepartmentResponse { Success = false, Message = $"Department code '{code}' is taken" });
        }
        if (request.ParentDepartmentId != "")
        {
            if (!InOrganization(request.ParentDepartmentId, department.OrganizationId))
            {
                return Task.FromResult(new UpdateDepartmentResponse { Success = false, Message = "Parent department not found in the organization" });
            }
            if (request.ParentDepartmentId == department.Id
                || _store.DescendantDepartments(department.Id).Any(d => d.Id == request.ParentDepartmentId))
            {
                return Task.FromResult(new UpdateDepartmentResponse { Success = false, Message = "A department cannot be placed under itself or its descendants" });
            }
        }

        // Every other field the request carries is written; an empty parent makes it a root
        // department.
        department.Code = code;
        if (request.Name != "") department.Name = request.Name;
        department.Description = request.Description;
        department.ParentDepartmentId = request.ParentDepartmentId;
        department.DisplayOrder = request.DisplayOrder;
        department.CounterpartyId = request.CounterpartyId;
        department.IsPublic = request.IsPublic;
        department.ExternalCode = request.ExternalCode;
        department.Email = request.Email;
        department.Phone = request.Phone;
        department.Address = request.Address;
        return Task.FromResult(new UpdateDepartmentResponse { Success = true, Message = "Department updated", Department = department.Clone() });
    }

    public override Task<ActivateDepartmentResponse> ActivateDepartment(ActivateDepartmentRequest request, ServerCallContext context)
    {
        var found = SetActive(request.DepartmentId, true);
        return Task.FromResult(new ActivateDepartmentResponse { Success = found, Message = found ? "Department activated" : "Department not found" });
    }

    public override Task<DeactivateDepartmentResponse> DeactivateDepartment(DeactivateDepartmentRequest request, ServerCallContext context)
    {
        var found = SetActive(request.DepartmentId, false);
        return Task.FromResult(new DeactivateDepartmentResponse { Success = found, Message = found ? "Department deactivated" : "Department not found" });
    }

    public override Task<DeleteDepartmentResponse> DeleteDepartment(DeleteDepartmentRequest request, ServerCallContext context)
    {
        if (!_store.Departments.ContainsKey(request.DepartmentId))
        {
            return Task.FromResult(new DeleteDepartmentResponse { Success = false, Message = "Department not found" });
        }

        var departmentIds = _store.DescendantDepartments(request.DepartmentId).Select(d => d.Id).Append(request.DepartmentId).ToHashSet();
        var staff = _store.UserAssignments.Values.Where(a => departmentIds.Contains(a.DepartmentId)).ToList();
        if (!request.ForceDelete && (departmentIds.Count > 1 || staff.Count > 0))
        {
            return Task.FromResult(new DeleteDepartmentResponse
            {
                Success = false,
                Message = $"Department has {departmentIds.Count - 1} child departments and {staff.Count} assignments; use force delete"
            });
        }

        // A forced delete removes the sub-departments too; the assignments stay in the organization
        // without a department.
        foreach (var assignment in staff)
        {
            assignment.DepartmentId = "";
        }
        foreach (var id in departmentIds)
        {
            _store.Departments.TryRemove(id, out _);
        }
        return Task.FromResult(new DeleteDepartmentResponse { Success = true, Message = "Department deleted" });
    }

    public override Task<ListDepartmentsResponse> ListDepartments(ListDepartmentsRequest request, ServerCallContext context)
    {
        if (!_store.Organizations.ContainsKey(request.OrganizationId))
        {
            return Task.FromResult(new ListDepartmentsResponse { Success = false, Message = "Organization not found" });
        }

        var matches = _store.Departments.Values
            .Where(d => d.OrganizationId == request.OrganizationId && (request.IncludeInactive || d.IsActive))
            .OrderBy(d => d.DisplayOrder).ThenBy(d => d.Name)
            .ToList();
        var response = new ListDepartmentsResponse { Success = true, Message = "Departments listed", TotalCount = matches.Count };
        response.Departments.AddRange(Store.Page(matches, request.Page, request.PageSize).Select(d => d.Clone()));
        return Task.FromResult(response);
    }

    public override Task<GetChildDepartmentsResponse> GetChildDepartments(GetChildDepartmentsRequest request, ServerCallContext context)
    {
        if (!_store.Departments.ContainsKey(request.ParentDepartmentId))
        {
            return Task.FromResult(new GetChildDepartmentsResponse { Success = false, Message = "Parent department not found" });
        }

        var response = new GetChildDepartmentsResponse { Success = true, Message = "Child departments listed" };
        response.Departments.AddRange(_store.ChildDepartments(request.ParentDepartmentId)
            .Where(d => request.IncludeInactive || d.IsActive).Select(d => d.Clone()));
        return Task.FromResult(response);
    }

    public override Task<GetRootDepartmentsResponse> GetRootDepartments(GetRootDepartmentsRequest request, ServerCallContext context)
    {
        if (!_store.Organizations.ContainsKey(request.OrganizationId))
        {
            return Task.FromResult(new GetRootDepartmentsResponse { Success = false, Message = "Organization not found" });
        }

        var response = new GetRootDepartmentsResponse { Success = true, Message = "Root departments listed" };
        response.Departments.AddRange(Roots(request.OrganizationId)
            .Where(d => request.IncludeInactive || d.IsActive).Select(d => d.Clone()));
        return Task.FromResult(response);
    }

    public override Task<GetDepartmentHierarchyResponse> GetDepartmentHierarchy(GetDepartmentHierarchyRequest request, ServerCallContext context)
    {
        if (!_store.Organizations.ContainsKey(request.OrganizationId))
        {
            return Task.FromResult(new GetDepartmentHierarchyResponse { Success = false, Message = "Organization not found" });
        }

        // Depth first, each parent before its children; an inactive department is left out with
        // everything below it.
        var ordered = new List<DepartmentDto>();
        void Walk(IEnumerable<DepartmentDto> level)
        {
            foreach (var department in level.Where(d => request.IncludeInactive || d.IsActive))
            {
                ordered.Add(department);
                Walk(_store.ChildDepartments(department.Id));
            }
        }
        Walk(Roots(request.OrganizationId));

        var response = new GetDepartmentHierarchyResponse { Success = true, Message = "Department hierarchy listed" };
        response.Departments.AddRange(ordered.Select(d => d.Clone()));
        return Task.FromResult(response);
    }

    public override Task<GetDepartmentPathResponse> GetDepartmentPath(GetDepartmentPathRequest request, ServerCallContext context)
    {
        if (!_store.Departments.TryGetValue(request.DepartmentId, out var department))
        {
            return Task.FromResult(new GetDepartmentPathResponse { Success = false, Message = "Department not found" });
        }

        var path = new List<DepartmentDto>();
        for (var current = department; current != null; current = _store.Departments.GetValueOrDefault(current.ParentDepartmentId))
        {
            path.Insert(0, current);
        }
        var response = new GetDepartmentPathResponse { Success = true, Message = "Department path found" };
        response.Path.AddRange(path.Select(d => d.Clone()));
        return Task.FromResult(response);
    }

    public override Task<GetDepartmentUsersResponse> GetDepartmentUsers(GetDepartmentUsersRequest request, ServerCallContext context)
    {
        if (!_store.Departments.ContainsKey(request.DepartmentId))
        {
            return Task.FromResult(new GetDepartmentUsersResponse { Success = false, Message = "Department not found" });
        }

        // One entry per assignment in the department; archived ones count as inactive.
        var users = _store.UserAssignments.Values
            .Where(a => a.DepartmentId == request.DepartmentId)
            .Select(a => (Assignment: a, User: _store.Users.GetValueOrDefault(a.UserId)))
            .Where(x => x.User != null)
            .Select(x => new DepartmentUserDto
            {
                UserId = x.User!.Id,
                Username = x.User.Username,
                Email = x.User.Email,
                PositionTitle = x.Assignment.PositionTitle,
                IsActive = x.User.IsActive && x.Assignment.IsActive && !x.Assignment.IsArchived,
                IsPrimaryAssignment = x.Assignment.IsPrimary
            })
            .Where(u => request.IncludeInactive || u.IsActive)
            .OrderBy(u => u.Username).ThenBy(u => u.PositionTitle)
            .ToList();
        var response = new GetDepartmentUsersResponse { Success = true, Message = "Department users listed", TotalCount = users.Count };
        response.Users.AddRange(Store.Page(users, request.Page, request.PageSize));
        return Task.FromResult(response);
    }

    private IEnumerable<DepartmentDto> Roots(string organizationId) =>
        _store.Departments.Values.Where(d => d.OrganizationId == organizationId && d.ParentDepartmentId == "")
            .OrderBy(d => d.DisplayOrder).ThenBy(d => d.Name);

    private bool InOrganization(string departmentId, string organizationId) =>
        _store.Departments.TryGetValue(departmentId, out var department) && department.OrganizationId == organizationId;

    private bool CodeTaken(string organizationId, string code, string? exceptId) =>
        _store.Departments.Values.Any(d => d.OrganizationId == organizationId && d.Id != exceptId
            && string.Equals(d.Code, code, StringComparison.OrdinalIgnoreCase));

    private bool SetActive(string departmentId, bool isActive)
    {
        if (!_store.Departments.TryGetValue(departmentId, out var department))
        {
            return false;
        }
        department.IsActive = isActive;
        return true;
    }
}
