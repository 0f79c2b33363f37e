// Stand-in for the authorization server: the in-memory state only the organization area reads
// (departments, user assignments, organizations' 2FA settings) and the hierarchy walks over it.
using System.Collections.Concurrent;
using AuthServer.Contracts;

namespace AuthServer;

/// <summary>
/// An organization's two-factor settings as its create/update carried them.
/// </summary>
public record OrganizationTwoFactor(bool Enabled, TwoFactorAuthType Type);

public partial class Store
{
    /// <summary>Departments by id (DepartmentService).</summary>
    public ConcurrentDictionary<string, DepartmentDto> Departments { get; } = new();

    /// <summary>User assignments by id (OrganizationService).</summary>
    public ConcurrentDictionary<string, UserAssignmentDto> UserAssignments { get; } = new();

    /// <summary>Two-factor settings by organization id (OrganizationService).</summary>
    public ConcurrentDictionary<string, OrganizationTwoFactor> OrganizationTwoFactors { get; } = new();

    /// <summary>All organizations below the given one, level by level.</summary>
    public List<OrganizationDto> DescendantOrganizations(string organizationId)
    {
        var result = new List<OrganizationDto>();
        var level = new List<string> { organizationId };
        while (level.Count > 0)
        {
            var children = Organizations.Values.Where(o => level.Contains(o.ParentOrganizationId))
                .OrderBy(o => o.Name).ThenBy(o => o.Code).ToList();
            result.AddRange(children);
            level = children.Select(o => o.Id).ToList();
        }
        return result;
    }

    /// <summary>Direct child departments, by display order then name.</summary>
    public List<DepartmentDto> ChildDepartments(string parentDepartmentId) =>
        Departments.Values.Where(d => d.ParentDepartmentId == parentDepartmentId)
            .OrderBy(d => d.DisplayOrder).ThenBy(d => d.Name).ToList();

    /// <summary>All departments below the given one, depth first.</summary>
    public List<DepartmentDto> DescendantDepartments(string departmentId) =>
        ChildDepartments(departmentId).SelectMany(d => DescendantDepartments(d.Id).Prepend(d)).ToList();
}
