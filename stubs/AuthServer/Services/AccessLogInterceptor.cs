// Stand-in for the authorization server: records every call it serves in the access log.
using AuthServer.Contracts;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Core.Interceptors;

namespace AuthServer.Services;

/// <summary>
/// Writes one access-log entry per served call: the user from a valid bearer token, else from the
/// request's user_id; the service from the request's service_id, else the gRPC service name; the
/// method; and failure when the call throws an RpcException or answers success = false.
/// </summary>
public class AccessLogInterceptor : Interceptor
{
    private readonly Store _store;
    private readonly TokenIssuer _tokenIssuer;

    public AccessLogInterceptor(Store store, TokenIssuer tokenIssuer)
    {
        _store = store;
        _tokenIssuer = tokenIssuer;
    }

    public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(
        TRequest request,
        ServerCallContext context,
        UnaryServerMethod<TRequest, TResponse> continuation)
    {
        var entry = Describe(request, context);
        try
        {
            var response = await continuation(request, context);
            if (response is IMessage message && ReadField(message, "success") is false)
            {
                entry.Success = false;
                entry.ErrorMessage = ReadField(message, "message") as string ?? "";
            }
            return response;
        }
        catch (Exception ex)
        {
            // An RpcException, or any other exception, which the client receives as a status.
            entry.Success = false;
            entry.ErrorMessage = ex is RpcException rpc ? rpc.Status.Detail : ex.Message;
            throw;
        }
        finally
        {
            _store.RecordAccess(entry);
        }
    }

    private AccessLogEntryDto Describe(object request, ServerCallContext context)
    {
        // context.Method is "/package.Service/Method".
        var path = context.Method.TrimStart('/').Split('/');
        var message = request as IMessage;

        var userId = "";
        var username = "";
        var authorization = context.RequestHeaders.GetValue("authorization");
        if (authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && _tokenIssuer.Validate(authorization["Bearer ".Length..].Trim()) is { } principal)
        {
            userId = principal.FindFirst("sub")?.Value ?? "";
            username = principal.FindFirst("username")?.Value ?? "";
        }
        if (userId == "" && message != null && ReadField(message, "user_id") is string requestUserId)
        {
            userId = requestUserId;
        }
        if (username == "" && userId != "" && _store.Users.TryGetValue(userId, out var user))
        {
            username = user.Username;
        }

        var serviceId = message != null && ReadField(message, "service_id") is string { Length: > 0 } requestServiceId
            ? requestServiceId
            : path[0];
        var serviceName = _store.Services.TryGetValue(serviceId, out var service) ? service.Name : serviceId;

        return new AccessLogEntryDto
        {
            UserId = userId,
            Username = username,
            ServiceId = serviceId,
            ServiceName = serviceName,
            Method = path.Length > 1 ? path[1] : context.Method,
            IpAddress = context.GetHttpContext().Connection.RemoteIpAddress?.ToString() ?? "",
            Success = true
        };
    }

    private static object? ReadField(IMessage message, string name) =>
        message.Descriptor.FindFieldByName(name)?.Accessor.GetValue(message);
}
