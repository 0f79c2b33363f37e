// Stand-in for the authorization server: EmployeeService, in memory.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class EmployeeServiceImpl : EmployeeService.EmployeeServiceBase
{
    private readonly Store _store;

    public EmployeeServiceImpl(Store store)
    {
        _store = store;
    }
}
