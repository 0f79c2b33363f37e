// Stand-in for the authorization server: DepartmentService, in memory.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class DepartmentServiceImpl : DepartmentService.DepartmentServiceBase
{
    private readonly Store _store;

    public DepartmentServiceImpl(Store store)
    {
        _store = store;
    }
}
