// Stand-in for the authorization server: ServiceModuleService, in memory.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class ServiceModuleServiceImpl : ServiceModuleService.ServiceModuleServiceBase
{
    private readonly Store _store;

    public ServiceModuleServiceImpl(Store store)
    {
        _store = store;
    }
}
