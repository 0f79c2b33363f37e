// Stand-in for the authorization server: SystemRoleService, in memory.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class SystemRoleServiceImpl : SystemRoleService.SystemRoleServiceBase
{
    private readonly Store _store;

    public SystemRoleServiceImpl(Store store)
    {
        _store = store;
    }
}
