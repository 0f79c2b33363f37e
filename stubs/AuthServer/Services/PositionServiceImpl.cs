// Stand-in for the authorization server: PositionService, in memory.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class PositionServiceImpl : PositionService.PositionServiceBase
{
    private readonly Store _store;

    public PositionServiceImpl(Store store)
    {
        _store = store;
    }

    public override Task<PositionResponse> CreatePosition(CreatePositionRequest request, ServerCallContext context)
    {
        if (FindByCode(request.Code) != null)
            return Task.FromResult(new PositionResponse { Success = false, Message = $"Position code {request.Code} already exists" });

        var position = new PositionDto
        {
            Id = Store.NewId(),
            Name = request.Name,
            Title = request.Title,
            Code = request.Code,
            Description = request.Description,
            ExternalCode = request.ExternalCode,
            Category = request.Category,
            Level = request.Level,
            MinSalary = request.MinSalary,
            MaxSalary = request.MaxSalary,
            Requirements = request.Requirements,
            Responsibilities = request.Responsibilities,
            AdditionalInfo = request.AdditionalInfo,
            DepartmentId = request.DepartmentId,
            IsActive = true,
            CreateDate = Store.Now()
        };
        _store.Positions[position.Id] = position;
        return Task.FromResult(new PositionResponse { Success = true, Message = "Position created", Position = position });
    }

    public override Task<PositionResponse> GetPosition(GetPositionRequest request, ServerCallContext context) =>
        Task.FromResult(Found(_store.Positions.GetValueOrDefault(request.PositionId), request.PositionId));

    public override Task<PositionResponse> GetPositionByCode(GetPositionByCodeRequest request, ServerCallContext context) =>
        Task.FromResult(Found(FindByCode(request.Code), request.Code));

    public override Task<PositionResponse> UpdatePosition(UpdatePositionRequest request, ServerCallContext context)
    {
        if (!_store.Positions.TryGetValue(request.PositionId, out var position))
            return Task.FromResult(Found(null, request.PositionId));
        if (request.Code != "" && FindByCode(request.Code) is { } other && other.Id != position.Id)
            return Task.FromResult(new PositionResponse { Success = false, Message = $"Position code {request.Code} already exists" });

        // "" strings, level 0 and salaries -1 leave the value unchanged (salary 0 is a real value).
        if (request.Name != "") position.Name = request.Name;
        if (request.Title != "") position.Title = request.Title;
        if (request.Code != "") position.Code = request.Code;
        if (request.Description != "") position.Description = request.Description;
        if (request.ExternalCode != "") position.ExternalCode = request.ExternalCode;
        if (request.Category != "") position.Category = request.Category;
        if (request.Level != 0) position.Level = request.Level;
        if (request.MinSalary >= 0) position.MinSalary = request.MinSalary;
        if (request.MaxSalary >= 0) position.MaxSalary = request.MaxSalary;
        if (request.Requirements != "") position.Requirements = request.Requirements;
        if (request.Responsibilities != "") position.Responsibilities = request.Responsibilities;
        if (request.AdditionalInfo != "") position.AdditionalInfo = request.AdditionalInfo;
        if (request.DepartmentId != "") position.DepartmentId = request.DepartmentId;
        position.ModifyDate = Store.Now();
        return Task.FromResult(new PositionResponse { Success = true, Message = "Position updated", Position = position });
    }

    public override Task<DeletePositionResponse> DeletePosition(DeletePositionRequest request, ServerCallContext context) =>
        Task.FromResult(_store.Positions.TryRemove(request.PositionId, out _)
            ? new DeletePositionResponse { Success = true, Message = "Position deleted" }
            : new DeletePositionResponse { Success = false, Message = $"Position {request.PositionId} not found" });

    public override Task<ListPositionsResponse> ListPositions(ListPositionsRequest request, ServerCallContext context)
    {
        // Positions carry a department_id; the department tells the organization.
        var matches = Ordered(_store.Positions.Values
            .Where(p => request.OrganizationId == "" || _store.Departments.TryGetValue(p.DepartmentId, out var d) && d.OrganizationId == request.OrganizationId)
            .Where(p => request.Category == "" || p.Category == request.Category)
            .Where(p => request.Level == 0 || p.Level == request.Level));
        var response = new ListPositionsResponse { TotalCount = matches.Count, Page = request.Page, PageSize = request.PageSize };
        response.Positions.AddRange(Store.Page(matches, request.Page, request.PageSize));
        return Task.FromResult(response);
    }

    public override Task<ListPositionsResponse> GetPositionsByCategory(GetPositionsByCategoryRequest request, ServerCallContext context) =>
        Task.FromResult(All(_store.Positions.Values.Where(p => p.Category == request.Category)));

    public override Task<ListPositionsResponse> GetPositionsByLevel(GetPositionsByLevelRequest request, ServerCallContext context) =>
        Task.FromResult(All(_store.Positions.Values.Where(p => p.Level == request.Level)));

    public override Task<GetEmployeeCountResponse> GetEmployeeCount(GetEmployeeCountRequest request, ServerCallContext context)
    {
        if (!_store.Positions.ContainsKey(request.PositionId))
            return Task.FromResult(new GetEmployeeCountResponse { Success = false, Message = $"Position {request.PositionId} not found" });

        // Employees who hold the position and are not terminated.
        var count = _store.Employees.Values.Count(e => e.PositionId == request.PositionId && e.EmployeeStatus != Store.EmployeeTerminated);
        return Task.FromResult(new GetEmployeeCountResponse { Success = true, Message = "Employee count", EmployeeCount = count });
    }

    private PositionDto? FindByCode(string code) =>
        _store.Positions.Values.FirstOrDefault(p => p.Code == code);

    private static PositionResponse Found(PositionDto? position, string key) =>
        position != null
            ? new PositionResponse { Success = true, Message = "Position found", Position = position }
            : new PositionResponse { Success = false, Message = $"Position {key} not found" };

    private static List<PositionDto> Ordered(IEnumerable<PositionDto> positions) =>
        positions.OrderBy(p => p.Level).ThenBy(p => p.Code).ToList();

    /// <summary>All matches on one page: page 1, page size = count.</summary>
    private static ListPositionsResponse All(IEnumerable<PositionDto> positions)
    {
        var matches = Ordered(positions);
        var response = new ListPositionsResponse { TotalCount = matches.Count, Page = 1, PageSize = matches.Count };
        response.Positions.AddRange(matches);
        return response;
    }
}
