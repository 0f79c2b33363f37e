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
}
