// Stand-in for the authorization server: PersonService, in memory.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class PersonServiceImpl : PersonService.PersonServiceBase
{
    private readonly Store _store;

    public PersonServiceImpl(Store store)
    {
        _store = store;
    }
}
