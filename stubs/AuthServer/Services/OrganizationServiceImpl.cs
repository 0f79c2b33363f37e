// Stand-in for the authorization server: OrganizationService, in memory. Organizations live in
// Store.Organizations (their 2FA settings in Store.OrganizationTwoFactors), memberships in
// Store.Memberships, user assignments in Store.UserAssignments.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class OrganizationServiceImpl : OrganizationService.OrganizationServiceBase
{
    private readonly Store _store;

    public OrganizationServiceImpl(Store store)
    {
        _store = store;
    }

    #region Organizations

    public override Task<CreateOrganizationResponse> CreateOrganization(CreateOrganizationRequest request, ServerCallContext context)
    {
        if (string.IsNullOrWhiteSpace(request.Code) || string.IsNullOrWhiteSpace(request.Name))
        {
            return Task.FromResult(new CreateOrganizationResponse { Success = false, Message = "Code and name are required" });
        }
        if (CodeTaken(request.Code, null))
        {
            return Task.FromResult(new CreateOrganizationResponse { Success = false, Message = $"Organization code '{request.Code}' is taken" });
        }
        if (request.ParentOrganizationId != "" && !_store.Organizations.ContainsKey(request.ParentOrganizationId))
        {
            return Task.FromResult(new CreateOrganizationResponse { Success = false, Message = "Parent organization not found" });
        }

        var organization = new OrganizationDto
        {
            Id = Store.NewId(),
            Code = request.Code,
            Name = request.Name,
            Description = request.Description,
            ParentOrganizationId = request.ParentOrganizationId,
            IsActive = true,
            CreateDate = Store.Now()
        };
        _store.Organizations[organization.Id] = organization;
        _store.OrganizationTwoFactors[organization.Id] = new OrganizationTwoFactor(request.TwoFactorEnabled, request.TwoFactorType);
        return Task.FromResult(new CreateOrganizationResponse { Success = true, Message = "Organization created", Organization = organization.Clone() });
    }

    public override Task<GetOrganizationResponse> GetOrganization(GetOrganizationRequest request, ServerCallContext context)
    {
        return Task.FromResult(_store.Organizations.TryGetValue(request.OrganizationId, out var organization)
            ? new GetOrganizationResponse { Success = true, Message = "Organization found", Organization = organization.Clone() }
            : new GetOrganizationResponse { Success = false, Message = "Organization not found" });
    }

    public override Task<UpdateOrganizationResponse> UpdateOrganization(UpdateOrganizationRequest request, ServerCallContext context)
    {
        if (!_store.Organizations.TryGetValue(request.OrganizationId, out var organization))
        {
            return Task.FromResult(new UpdateOrganizationResponse { Success = false, Message = "Organization not found" });
        }
        if (string.IsNullOrWhiteSpace(request.Code) || string.IsNullOrWhiteSpace(request.Name))
        {
            return Task.FromResult(new UpdateOrganizationResponse { Success = false, Message = "Code and name are required" });
        }
        if (CodeTaken(request.Code, organization.Id))
        {
            return Task.FromResult(new UpdateOrganizationResponse { Success = false, Message = $"Organization code '{request.Code}' is taken" });
        }

        organization.Code = request.Code;
        organization.Name = request.Name;
        organization.Description = request.Description;
        // A 2FA field left unset keeps the stored value.
        var twoFactor = _store.OrganizationTwoFactors[organization.Id];
        _store.OrganizationTwoFactors[organization.Id] = new OrganizationTwoFactor(
            request.HasTwoFactorEnabled ? request.TwoFactorEnabled : twoFactor.Enabled,
            request.HasTwoFactorType ? request.TwoFactorType : twoFactor.Type);
        return Task.FromResult(new UpdateOrganizationResponse { Success = true, Message = "Organization updated", Organization = organization.Clone() });
    }

    public override Task<ActivateOrganizationResponse> ActivateOrganization(ActivateOrganizationRequest request, ServerCallContext context)
    {
        var found = SetActive(request.OrganizationId, true);
        return Task.FromResult(new ActivateOrganizationResponse { Success = found, Message = found ? "Organization activated" : "Organization not found" });
    }

    public override Task<DeactivateOrganizationResponse> DeactivateOrganization(DeactivateOrganizationRequest request, ServerCallContext context)
    {
        var found = SetActive(request.OrganizationId, false);
        return Task.FromResult(new DeactivateOrganizationResponse { Success = found, Message = found ? "Organization deactivated" : "Organization not found" });
    }

    public override Task<DeleteOrganizationResponse> DeleteOrganization(DeleteOrganizationRequest request, ServerCallContext context)
    {
        if (!_store.Organizations.ContainsKey(request.OrganizationId))
        {
            return Task.FromResult(new DeleteOrganizationResponse { Success = false, Message = "Organization not found" });
        }

        var descendants = _store.DescendantOrganizations(request.OrganizationId);
        var orgIds = descendants.Select(o => o.Id).Append(request.OrganizationId).ToHashSet();
        var memberships = _store.Memberships.Keys.Where(m => orgIds.Contains(m.OrganizationId)).ToList();
        if (!request.ForceDelete && (descendants.Count > 0 || memberships.Count > 0))
        {
            return Task.FromResult(new DeleteOrganizationResponse
            {
                Success = false,
                Message = $"Organization has {descendants.Count} child organizations and {memberships.Count} members; use force delete"
            });
        }

        foreach (var membership in memberships)
        {
            _store.Memberships.TryRemove(membership, out _);
        }
        foreach (var assignment in _store.UserAssignments.Values.Where(a => orgIds.Contains(a.OrganizationId)).ToList())
        {
            _store.UserAssignments.TryRemove(assignment.Id, out _);
        }
        foreach (var department in _store.Departments.Values.Where(d => orgIds.Contains(d.OrganizationId)).ToList())
        {
            _store.Departments.TryRemove(department.Id, out _);
        }
        foreach (var id in orgIds)
        {
            _store.Organizations.TryRemove(id, out _);
            _store.OrganizationTwoFactors.TryRemove(id, out _);
        }

        return Task.FromResult(new DeleteOrganizationResponse
        {
            Success = true,
            Message = "Organization deleted",
            DeletedUsersCount = memberships.Select(m => m.UserId).Distinct().Count(),
            DeletedChildOrgsCount = descendants.Count
        });
    }

    public override Task<ListOrganizationsResponse> ListOrganizations(ListOrganizationsRequest request, ServerCallContext context)
    {
        var matches = _store.Organizations.Values
            .Where(o => request.ParentOrganizationId == "" || o.ParentOrganizationId == request.ParentOrganizationId)
            .Where(o => request.IncludeInactive || o.IsActive)
            .OrderBy(o => o.Name).ThenBy(o => o.Code)
            .ToList();
        var response = new ListOrganizationsResponse { Success = true, Message = "Organizations listed", TotalCount = matches.Count };
        response.Organizations.AddRange(Store.Page(matches, request.Page, request.PageSize).Select(o => o.Clone()));
        return Task.FromResult(response);
    }

    public override Task<GetChildOrganizationsResponse> GetChildOrganizations(GetChildOrganizationsRequest request, ServerCallContext context)
    {
        if (!_store.Organizations.ContainsKey(request.ParentOrganizationId))
        {
            return Task.FromResult(new GetChildOrganizationsResponse { Success = false, Message = "Parent organization not found" });
        }

        var children = request.IncludeAllLevels
            ? _store.DescendantOrganizations(request.ParentOrganizationId)
            : _store.Organizations.Values.Where(o => o.ParentOrganizationId == request.ParentOrganizationId)
                .OrderBy(o => o.Name).ThenBy(o => o.Code).ToList();
        var response = new GetChildOrganizationsResponse { Success = true, Message = "Child organizations listed" };
        response.Organizations.AddRange(children.Select(o => o.Clone()));
        return Task.FromResult(response);
    }

    public override Task<SetParentOrganizationResponse> SetParentOrganization(SetParentOrganizationRequest request, ServerCallContext context)
    {
        if (!_store.Organizations.TryGetValue(request.OrganizationId, out var organization))
        {
            return Task.FromResult(new SetParentOrganizationResponse { Success = false, Message = "Organization not found" });
        }
        if (request.ParentOrganizationId != "")
        {
            if (!_store.Organizations.ContainsKey(request.ParentOrganizationId))
            {
                return Task.FromResult(new SetParentOrganizationResponse { Success = false, Message = "Parent organization not found" });
            }
            if (request.ParentOrganizationId == organization.Id
                || _store.DescendantOrganizations(organization.Id).Any(o => o.Id == request.ParentOrganizationId))
            {
                return Task.FromResult(new SetParentOrganizationResponse { Success = false, Message = "An organization cannot be placed under itself or its descendants" });
            }
        }

        organization.ParentOrganizationId = request.ParentOrganizationId;
        return Task.FromResult(new SetParentOrganizationResponse
        {
            Success = true,
            Message = request.ParentOrganizationId == "" ? "Parent organization cleared" : "Parent organization set"
        });
    }

    public override Task<GetOrganizationUsersResponse> GetOrganizationUsers(GetOrganizationUsersRequest request, ServerCallContext context)
    {
        if (!_store.Organizations.ContainsKey(request.OrganizationId))
        {
            return Task.FromResult(new GetOrganizationUsersResponse { Success = false, Message = "Organization not found" });
        }

        var orgIds = new HashSet<string> { request.OrganizationId };
        if (request.IncludeChildOrganizations)
        {
            orgIds.UnionWith(_store.DescendantOrganizations(request.OrganizationId).Select(o => o.Id));
        }
        var users = _store.Memberships.Keys.Where(m => orgIds.Contains(m.OrganizationId))
            .Select(m => m.UserId).Distinct()
            .Select(id => _store.Users.GetValueOrDefault(id)).OfType<UserDto>()
            .OrderBy(u => u.Username)
            .ToList();
        var response = new GetOrganizationUsersResponse { Success = true, Message = "Organization users listed", TotalCount = users.Count };
        response.Users.AddRange(Store.Page(users, request.Page, request.PageSize).Select(u => new OrganizationUserDto
        {
            UserId = u.Id,
            Username = u.Username,
            Email = u.Email,
            IsActive = u.IsActive
        }));
        return Task.FromResult(response);
    }

    #endregion

    #region User assignments

    public override Task<CreateUserAssignmentResponse> CreateUserAssignment(CreateUserAssignmentRequest request, ServerCallContext context)
    {
        if (request.UserId == "" || request.OrganizationId == "" || request.RoleId == "" || string.IsNullOrWhiteSpace(request.PositionTitle))
        {
            return Task.FromResult(new CreateUserAssignmentResponse { Success = false, Message = "User, organization, role and position title are required" });
        }
        if (!_store.Users.ContainsKey(request.UserId) || !_store.Organizations.ContainsKey(request.OrganizationId))
        {
            return Task.FromResult(new CreateUserAssignmentResponse { Success = false, Message = "User or organization not found" });
        }
        if (request.DepartmentId != ""
            && !(_store.Departments.TryGetValue(request.DepartmentId, out var department) && department.OrganizationId == request.OrganizationId))
        {
            return Task.FromResult(new CreateUserAssignmentResponse { Success = false, Message = "Department not found in the organization" });
        }

        var assignment = new UserAssignmentDto
        {
            Id = Store.NewId(),
            UserId = request.UserId,
            OrganizationId = request.OrganizationId,
            DepartmentId = request.DepartmentId,
            RoleId = request.RoleId,
            ServiceId = request.ServiceId,
            AssignmentType = request.AssignmentType,
            PositionTitle = request.PositionTitle,
            IsPrimary = request.IsPrimary,
            StartDate = request.StartDate,
            EndDate = request.EndDate,
            Notes = request.Notes,
            AccessRights = request.AccessRights,
            AdditionalData = request.AdditionalData,
            IsActive = true,
            IsArchived = false,
            CreateDate = Store.Now()
        };
        if (assignment.IsPrimary)
        {
            ClearPrimaryAssignments(assignment.UserId);
        }
        _store.UserAssignments[assignment.Id] = assignment;
        return Task.FromResult(new CreateUserAssignmentResponse { Success = true, Message = "Assignment created", Assignment = assignment.Clone() });
    }

    public override Task<UpdateUserAssignmentResponse> UpdateUserAssignment(UpdateUserAssignmentRequest request, ServerCallContext context)
    {
        if (!_store.UserAssignments.TryGetValue(request.AssignmentId, out var assignment))
        {
            return Task.FromResult(new UpdateUserAssignmentResponse { Success = false, Message = "Assignment not found" });
        }

        // Empty strings and a zero end date mean "unchanged"; is_primary is always applied.
        if (request.DepartmentId != "") assignment.DepartmentId = request.DepartmentId;
        if (request.RoleId != "") assignment.RoleId = request.RoleId;
        if (request.ServiceId != "") assignment.ServiceId = request.ServiceId;
        if (request.PositionTitle != "") assignment.PositionTitle = request.PositionTitle;
        if (request.EndDate > 0) assignment.EndDate = request.EndDate;
        if (request.Notes != "") assignment.Notes = request.Notes;
        if (request.AccessRights != "") assignment.AccessRights = request.AccessRights;
        if (request.AdditionalData != "") assignment.AdditionalData = request.AdditionalData;
        if (request.IsPrimary)
        {
            ClearPrimaryAssignments(assignment.UserId);
        }
        assignment.IsPrimary = request.IsPrimary;
        return Task.FromResult(new UpdateUserAssignmentResponse { Success = true, Message = "Assignment updated", Assignment = assignment.Clone() });
    }

    public override Task<ArchiveUserAssignmentResponse> ArchiveUserAssignment(ArchiveUserAssignmentRequest request, ServerCallContext context)
    {
        if (!_store.UserAssignments.TryGetValue(request.AssignmentId, out var assignment))
        {
            return Task.FromResult(new ArchiveUserAssignmentResponse { Success = false, Message = "Assignment not found" });
        }

        assignment.IsArchived = true;
        assignment.ArchiveReason = request.ArchiveReason;
        assignment.IsActive = false;
        return Task.FromResult(new ArchiveUserAssignmentResponse { Success = true, Message = "Assignment archived" });
    }

    public override Task<DeactivateUserAssignmentResponse> DeactivateUserAssignment(DeactivateUserAssignmentRequest request, ServerCallContext context)
    {
        if (!_store.UserAssignments.TryGetValue(request.AssignmentId, out var assignment))
        {
            return Task.FromResult(new DeactivateUserAssignmentResponse { Success = false, Message = "Assignment not found" });
        }

        assignment.IsActive = false;
        return Task.FromResult(new DeactivateUserAssignmentResponse { Success = true, Message = "Assignment deactivated" });
    }

    public override Task<GetUserAssignmentsResponse> GetUserAssignments(GetUserAssignmentsRequest request, ServerCallContext context)
    {
        if (!_store.Users.ContainsKey(request.UserId))
        {
            return Task.FromResult(new GetUserAssignmentsResponse { Success = false, Message = "User not found" });
        }

        var matches = Filter(_store.UserAssignments.Values.Where(a => a.UserId == request.UserId),
            request.OrganizationId, "", request.FilterByAssignmentType, request.AssignmentType,
            request.IncludeInactive, request.IncludeArchived);
        var response = new GetUserAssignmentsResponse { Success = true, Message = "Assignments listed" };
        response.Assignments.AddRange(matches.Select(a => a.Clone()));
        return Task.FromResult(response);
    }

    public override Task<GetOrganizationAssignmentsResponse> GetOrganizationAssignments(GetOrganizationAssignmentsRequest request, ServerCallContext context)
    {
        if (!_store.Organizations.ContainsKey(request.OrganizationId))
        {
            return Task.FromResult(new GetOrganizationAssignmentsResponse { Success = false, Message = "Organization not found" });
        }

        var matches = Filter(_store.UserAssignments.Values.Where(a => a.OrganizationId == request.OrganizationId),
            "", request.DepartmentId, request.FilterByAssignmentType, request.AssignmentType,
            request.IncludeInactive, request.IncludeArchived);
        var response = new GetOrganizationAssignmentsResponse { Success = true, Message = "Assignments listed", TotalCount = matches.Count };
        response.Assignments.AddRange(Store.Page(matches, request.Page, request.PageSize).Select(a => a.Clone()));
        return Task.FromResult(response);
    }

    public override Task<SetPrimaryAssignmentResponse> SetPrimaryAssignment(SetPrimaryAssignmentRequest request, ServerCallContext context)
    {
        if (!_store.UserAssignments.TryGetValue(request.AssignmentId, out var assignment) || assignment.UserId != request.UserId)
        {
            return Task.FromResult(new SetPrimaryAssignmentResponse { Success = false, Message = "Assignment not found for this user" });
        }

        ClearPrimaryAssignments(assignment.UserId);
        assignment.IsPrimary = true;
        return Task.FromResult(new SetPrimaryAssignmentResponse { Success = true, Message = "Primary assignment set" });
    }

    #endregion

    private bool CodeTaken(string code, string? exceptId) =>
        _store.Organizations.Values.Any(o => o.Id != exceptId && string.Equals(o.Code, code, StringComparison.OrdinalIgnoreCase));

    private bool SetActive(string organizationId, bool isActive)
    {
        if (!_store.Organizations.TryGetValue(organizationId, out var organization))
        {
            return false;
        }
        organization.IsActive = isActive;
        return true;
    }

    private void ClearPrimaryAssignments(string userId)
    {
        foreach (var other in _store.UserAssignments.Values.Where(a => a.UserId == userId))
        {
            other.IsPrimary = false;
        }
    }

    /// <summary>
    /// The assignment filters of both queries; empty ids filter nothing, and the type is filtered
    /// only when asked for (0 is a type of its own). Oldest first.
    /// </summary>
    private static List<UserAssignmentDto> Filter(IEnumerable<UserAssignmentDto> assignments, string organizationId,
        string departmentId, bool filterByType, int assignmentType, bool includeInactive, bool includeArchived) =>
        assignments
            .Where(a => organizationId == "" || a.OrganizationId == organizationId)
            .Where(a => departmentId == "" || a.DepartmentId == departmentId)
            .Where(a => !filterByType || a.AssignmentType == assignmentType)
            .Where(a => includeInactive || a.IsActive)
            .Where(a => includeArchived || !a.IsArchived)
            .OrderBy(a => a.CreateDate).ThenBy(a => a.PositionTitle).ThenBy(a => a.Id)
            .ToList();
}
