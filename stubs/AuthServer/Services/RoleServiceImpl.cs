// Stand-in for the authorization server: RoleService, in memory.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class RoleServiceImpl : RoleService.RoleServiceBase
{
    private readonly Store _store;

    public RoleServiceImpl(Store store)
    {
        _store = store;
    }
}
