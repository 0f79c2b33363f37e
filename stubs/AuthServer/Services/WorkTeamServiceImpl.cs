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
}
