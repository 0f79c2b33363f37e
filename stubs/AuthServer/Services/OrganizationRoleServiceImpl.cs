// Stand-in for the authorization server: OrganizationRoleService, in memory.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class OrganizationRoleServiceImpl : OrganizationRoleService.OrganizationRoleServiceBase
{
    private readonly Store _store;

    public OrganizationRoleServiceImpl(Store store)
    {
        _store = store;
    }
}
