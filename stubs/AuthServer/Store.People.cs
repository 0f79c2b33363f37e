// Stand-in for the authorization server: the in-memory state of positions, employees and work teams
// (persons live in Store.Persons, shared with other areas).
using System.Collections.Concurrent;
using AuthServer.Contracts;

namespace AuthServer;

public partial class Store
{
    /// <summary>Employee status Terminated, the client enum's ordinal.</summary>
    public const int EmployeeTerminated = 3;

    /// <summary>Positions by id (PositionService).</summary>
    public ConcurrentDictionary<string, PositionDto> Positions { get; } = new();

    /// <summary>Employees by id (EmployeeService).</summary>
    public ConcurrentDictionary<string, EmployeeDto> Employees { get; } = new();

    /// <summary>Work teams by id (WorkTeamService); derived fields are filled when a team is read.</summary>
    public ConcurrentDictionary<string, WorkTeamDto> WorkTeams { get; } = new();
}
