// Stand-in for the authorization server: records every call it serves in the access log.
using Grpc.Core.Interceptors;

namespace AuthServer.Services;

public class AccessLogInterceptor : Interceptor
{
}
