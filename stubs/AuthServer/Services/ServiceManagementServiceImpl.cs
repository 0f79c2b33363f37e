// Stand-in for the authorization server: ServiceManagementService, in memory.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class ServiceManagementServiceImpl : ServiceManagementService.ServiceManagementServiceBase
{
    private readonly Store _store;

    public ServiceManagementServiceImpl(Store store)
    {
        _store = store;
    }
}
