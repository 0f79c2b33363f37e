// Stand-in for the authorization server: CounterpartyContactService, in memory.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class CounterpartyContactServiceImpl : CounterpartyContactService.CounterpartyContactServiceBase
{
    private readonly Store _store;

    public CounterpartyContactServiceImpl(Store store)
    {
        _store = store;
    }
}
