// Stand-in for the authorization server: OrganizationService, in memory.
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
}
