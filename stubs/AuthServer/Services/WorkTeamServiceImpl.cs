// Stand-in for the authorization server: WorkTeamService, in memory.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class WorkTeamServiceImpl : WorkTeamService.WorkTeamServiceBase
{
    private readonly Store _store;

    public WorkTeamServiceImpl(Store store)
    {
        _store = store;
    }

    public override Task<WorkTeamResponse> CreateWorkTeam(CreateWorkTeamRequest request, ServerCallContext context)
    {
        if (FindByCode(request.Code, request.OrganizationId) != null)
            return Task.FromResult(Failed($"Work team code {request.Code} already exists in the organization"));
        if (request.ParentWorkTeamId != "" && !_store.WorkTeams.ContainsKey(request.ParentWorkTeamId))
            return Task.FromResult(Failed($"Parent work team {request.ParentWorkTeamId} not found"));

        // "" and dates 0 are stored as not given.
        var team = new WorkTeamDto
        {
            Id = Store.NewId(),
            Name = request.Name,
            Code = request.Code,
            OrganizationId = request.OrganizationId,
            Description = request.Description,
            ExternalCode = request.ExternalCode,
            ParentWorkTeamId = request.ParentWorkTeamId,
            DisplayOrder = request.DisplayOrder,
            StartDate = request.StartDate,
            EndDate = request.EndDate,
            IsActive = true,
            CreateDate = Store.Now()
        };
        _store.WorkTeams[team.Id] = team;
        return Task.FromResult(new WorkTeamResponse { Success = true, Message = "Work team created", WorkTeam = View(team) });
    }

    public override Task<WorkTeamResponse> GetWorkTeam(GetWorkTeamRequest request, ServerCallContext context) =>
        Task.FromResult(Found(_store.WorkTeams.GetValueOrDefault(request.WorkTeamId), request.WorkTeamId));

    public override Task<WorkTeamResponse> GetWorkTeamByCode(GetWorkTeamByCodeRequest request, ServerCallContext context) =>
        Task.FromResult(Found(FindByCode(request.Code, request.OrganizationId), request.Code));

    public override Task<WorkTeamResponse> UpdateWorkTeam(UpdateWorkTeamRequest request, ServerCallContext context)
    {
        if (!_store.WorkTeams.TryGetValue(request.WorkTeamId, out var team))
            return Task.FromResult(Found(null, request.WorkTeamId));
        if (request.Code != "" && FindByCode(request.Code, team.OrganizationId) is { } other && other.Id != team.Id)
            return Task.FromResult(Failed($"Work team code {request.Code} already exists in the organization"));
        if (request.ParentWorkTeamId != "" && !_store.WorkTeams.ContainsKey(request.ParentWorkTeamId))
            return Task.FromResult(Failed($"Parent work team {request.ParentWorkTeamId} not found"));
        if (request.ParentWorkTeamId == team.Id || Descendants(team.Id, 0).Any(d => d.Id == request.ParentWorkTeamId))
            return Task.FromResult(Failed("A work team cannot be placed under itself or its descendants"));

        // "" strings, display_order -1 and dates -1 leave the value unchanged.
        if (request.Name != "") team.Name = request.Name;
        if (request.Description != "") team.Description = request.Description;
        if (request.Code != "") team.Code = request.Code;
        if (request.ExternalCode != "") team.ExternalCode = request.ExternalCode;
        if (request.ParentWorkTeamId != "") team.ParentWorkTeamId = request.ParentWorkTeamId;
        if (request.DisplayOrder != -1) team.DisplayOrder = request.DisplayOrder;
        if (request.StartDate != -1) team.StartDate = request.StartDate;
        if (request.EndDate != -1) team.EndDate = request.EndDate;
        team.ModifyDate = Store.Now();
        return Task.FromResult(new WorkTeamResponse { Success = true, Message = "Work team updated", WorkTeam = View(team) });
    }

    public override Task<DeleteWorkTeamResponse> DeleteWorkTeam(DeleteWorkTeamRequest request, ServerCallContext context)
    {
        // Delete with dependency check: a team with child teams stays (no employee belongs to a team here).
        if (!_store.WorkTeams.ContainsKey(request.WorkTeamId))
            return Task.FromResult(new DeleteWorkTeamResponse { Success = false, Message = $"Work team {request.WorkTeamId} not found" });
        if (Children(request.WorkTeamId).Any())
            return Task.FromResult(new DeleteWorkTeamResponse { Success = false, Message = "The work team has child work teams" });
        _store.WorkTeams.TryRemove(request.WorkTeamId, out _);
        return Task.FromResult(new DeleteWorkTeamResponse { Success = true, Message = "Work team deleted" });
    }

    public override Task<ListWorkTeamsResponse> ListWorkTeams(ListWorkTeamsRequest request, ServerCallContext context)
    {
        var matches = Ordered(Filtered(_store.WorkTeams.Values, request.IncludeInactive, request.IncludeCompleted)
            .Where(t => request.OrganizationId == "" || t.OrganizationId == request.OrganizationId)
            .Where(t => request.ParentWorkTeamId == "" || t.ParentWorkTeamId == request.ParentWorkTeamId));
        var response = new ListWorkTeamsResponse { TotalCount = matches.Count, Page = request.Page, PageSize = request.PageSize };
        response.WorkTeams.AddRange(Store.Page(matches, request.Page, request.PageSize));
        return Task.FromResult(response);
    }

    public override Task<ListWorkTeamsResponse> GetWorkTeamsByOrganization(GetWorkTeamsByOrganizationRequest request, ServerCallContext context) =>
        Task.FromResult(All(Ordered(Filtered(_store.WorkTeams.Values, request.IncludeInactive, request.IncludeCompleted)
            .Where(t => t.OrganizationId == request.OrganizationId)
            .Where(t => !request.OnlyRootWorkTeams || t.ParentWorkTeamId == ""))));

    public override Task<ListWorkTeamsResponse> GetChildWorkTeams(GetChildWorkTeamsRequest request, ServerCallContext context)
    {
        var teams = request.Recursive ? Descendants(request.ParentWorkTeamId, 0) : Ordered(Children(request.ParentWorkTeamId));
        return Task.FromResult(All(teams.Where(t => request.IncludeInactive || t.IsActive).ToList()));
    }

    public override Task<GetWorkTeamHierarchyResponse> GetWorkTeamHierarchy(GetWorkTeamHierarchyRequest request, ServerCallContext context)
    {
        if (!_store.WorkTeams.TryGetValue(request.WorkTeamId, out var team))
            return Task.FromResult(new GetWorkTeamHierarchyResponse { Success = false, Message = $"Work team {request.WorkTeamId} not found" });

        var response = new GetWorkTeamHierarchyResponse { Success = true, Message = "Work team hierarchy", WorkTeam = View(team) };
        response.ChildWorkTeams.AddRange(Descendants(team.Id, request.MaxDepth));
        return Task.FromResult(response);
    }

    private WorkTeamDto? FindByCode(string code, string organizationId) =>
        _store.WorkTeams.Values.FirstOrDefault(t => t.Code == code && t.OrganizationId == organizationId);

    private IEnumerable<WorkTeamDto> Children(string parentId) =>
        _store.WorkTeams.Values.Where(t => parentId != "" && t.ParentWorkTeamId == parentId);

    /// <summary>
    /// The descendants of a team, parents before their children, down to maxDepth levels (0 = all).
    /// </summary>
    private List<WorkTeamDto> Descendants(string parentId, int maxDepth, int depth = 1) =>
        maxDepth > 0 && depth > maxDepth
            ? new List<WorkTeamDto>()
            : Ordered(Children(parentId))
                .SelectMany(child => Descendants(child.Id, maxDepth, depth + 1).Prepend(child)).ToList();

    /// <summary>Drops inactive and completed teams unless they are asked for.</summary>
    private IEnumerable<WorkTeamDto> Filtered(IEnumerable<WorkTeamDto> teams, bool includeInactive, bool includeCompleted) =>
        teams.Select(View).Where(t => (includeInactive || t.IsActive) && (includeCompleted || !t.IsCompleted));

    /// <summary>Teams as read, by display order and name.</summary>
    private List<WorkTeamDto> Ordered(IEnumerable<WorkTeamDto> teams) =>
        teams.Select(View).OrderBy(t => t.DisplayOrder).ThenBy(t => t.Name).ThenBy(t => t.Id).ToList();

    /// <summary>
    /// A copy of the stored team with the derived fields filled: parent name, organization name,
    /// child count, and the phase flags as of now.
    /// </summary>
    private WorkTeamDto View(WorkTeamDto stored)
    {
        var now = Store.Now();
        var team = stored.Clone();
        team.IsChildWorkTeam = team.ParentWorkTeamId != "";
        team.ParentWorkTeamName = _store.WorkTeams.GetValueOrDefault(team.ParentWorkTeamId)?.Name ?? "";
        team.OrganizationName = _store.Organizations.GetValueOrDefault(team.OrganizationId)?.Name ?? "";
        team.ChildWorkTeamsCount = Children(team.Id).Count();
        team.EmployeeCount = 0;
        team.IsInActivePhase = (team.StartDate <= 0 || team.StartDate <= now) && (team.EndDate <= 0 || team.EndDate >= now);
        team.IsCompleted = team.EndDate > 0 && team.EndDate < now;
        return team;
    }

    private WorkTeamResponse Found(WorkTeamDto? team, string key) =>
        team != null
            ? new WorkTeamResponse { Success = true, Message = "Work team found", WorkTeam = View(team) }
            : Failed($"Work team {key} not found");

    private static WorkTeamResponse Failed(string message) => new() { Success = false, Message = message };

    /// <summary>All matches on one page: page 1, page size = count.</summary>
    private static ListWorkTeamsResponse All(List<WorkTeamDto> teams)
    {
        var response = new ListWorkTeamsResponse { TotalCount = teams.Count, Page = 1, PageSize = teams.Count };
        response.WorkTeams.AddRange(teams);
        return response;
    }
}
