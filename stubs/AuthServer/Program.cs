// Stand-in for the authorization server: an in-memory gRPC server on plain HTTP/2 that implements
// the RPCs the AuthClient library calls. `dotnet run --project stubs/AuthServer [url]` serves
// http://127.0.0.1:5050 by default; tests build it in-process with BuildApp.
using AuthServer.Services;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace AuthServer;

public static class Program
{
    public const string DefaultUrl = "http://127.0.0.1:5050";

    public static void Main(string[] args)
    {
        BuildApp(args.Length > 0 ? args[0] : DefaultUrl).Run();
    }

    /// <summary>
    /// Builds the stand-in server, listening on the given URL.
    /// </summary>
    public static WebApplication BuildApp(string url)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(url);
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.ConfigureEndpointDefaults(endpoint => endpoint.Protocols = HttpProtocols.Http2));

        builder.Services.AddGrpc(options => options.Interceptors.Add<AccessLogInterceptor>());
        builder.Services.AddSingleton<Store>();
        builder.Services.AddSingleton<TokenIssuer>();
        builder.Services.AddSingleton<AuthServiceImpl>();
        builder.Services.AddSingleton<UserServiceImpl>();
        builder.Services.AddSingleton<TelegramServiceImpl>();
        builder.Services.AddSingleton<RegistrationServiceImpl>();
        builder.Services.AddSingleton<RoleServiceImpl>();
        builder.Services.AddSingleton<SystemRoleServiceImpl>();
        builder.Services.AddSingleton<OrganizationRoleServiceImpl>();
        builder.Services.AddSingleton<OrganizationServiceImpl>();
        builder.Services.AddSingleton<DepartmentServiceImpl>();
        builder.Services.AddSingleton<PersonServiceImpl>();
        builder.Services.AddSingleton<EmployeeServiceImpl>();
        builder.Services.AddSingleton<PositionServiceImpl>();
        builder.Services.AddSingleton<WorkTeamServiceImpl>();
        builder.Services.AddSingleton<ServiceManagementServiceImpl>();
        builder.Services.AddSingleton<ServiceModuleServiceImpl>();
        builder.Services.AddSingleton<CounterpartyServiceImpl>();
        builder.Services.AddSingleton<CounterpartyContactServiceImpl>();
        builder.Services.AddSingleton<AccessLogServiceImpl>();

        var app = builder.Build();
        app.MapGrpcService<AuthServiceImpl>();
        app.MapGrpcService<UserServiceImpl>();
        app.MapGrpcService<TelegramServiceImpl>();
        app.MapGrpcService<RegistrationServiceImpl>();
        app.MapGrpcService<RoleServiceImpl>();
        app.MapGrpcService<SystemRoleServiceImpl>();
        app.MapGrpcService<OrganizationRoleServiceImpl>();
        app.MapGrpcService<OrganizationServiceImpl>();
        app.MapGrpcService<DepartmentServiceImpl>();
        app.MapGrpcService<PersonServiceImpl>();
        app.MapGrpcService<EmployeeServiceImpl>();
        app.MapGrpcService<PositionServiceImpl>();
        app.MapGrpcService<WorkTeamServiceImpl>();
        app.MapGrpcService<ServiceManagementServiceImpl>();
        app.MapGrpcService<ServiceModuleServiceImpl>();
        app.MapGrpcService<CounterpartyServiceImpl>();
        app.MapGrpcService<CounterpartyContactServiceImpl>();
        app.MapGrpcService<AccessLogServiceImpl>();
        return app;
    }
}
