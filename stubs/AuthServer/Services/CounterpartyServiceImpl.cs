// Stand-in for the authorization server: CounterpartyService, in memory.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class CounterpartyServiceImpl : CounterpartyService.CounterpartyServiceBase
{
    private readonly Store _store;

    public CounterpartyServiceImpl(Store store)
    {
        _store = store;
    }
}
