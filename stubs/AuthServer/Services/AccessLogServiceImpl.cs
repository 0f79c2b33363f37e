// Stand-in for the authorization server: AccessLogService, in memory.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class AccessLogServiceImpl : AccessLogService.AccessLogServiceBase
{
    private readonly Store _store;

    public AccessLogServiceImpl(Store store)
    {
        _store = store;
    }
}
