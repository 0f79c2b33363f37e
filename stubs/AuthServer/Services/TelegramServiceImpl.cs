// Stand-in for the authorization server: TelegramService, in memory.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class TelegramServiceImpl : TelegramService.TelegramServiceBase
{
    private readonly Store _store;

    public TelegramServiceImpl(Store store)
    {
        _store = store;
    }
}
