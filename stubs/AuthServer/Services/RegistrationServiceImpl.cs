// Stand-in for the authorization server: RegistrationService, in memory.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class RegistrationServiceImpl : RegistrationService.RegistrationServiceBase
{
    private readonly Store _store;

    public RegistrationServiceImpl(Store store)
    {
        _store = store;
    }
}
