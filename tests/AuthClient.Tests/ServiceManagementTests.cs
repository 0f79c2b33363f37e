/*
 * Drives the service-management client calls against one StandInServer that xUnit shares across
 * every test in the class. Each test builds its own client container with CreateClient, disposes
 * it through using, and resolves services with StandInServer.Get. Service codes carry a fresh GUID
 * so tests that share the server never register the same code twice. RegisteredService registers a
 * service with fresh credentials, and SignInAs copies them into the options of a second container
 * so that container calls the server as that service.
 */
using AuthClient.Configuration;
using AuthClient.Exceptions;
using AuthClient.Models.Common;
using AuthClient.Models.Service;
using AuthClient.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace AuthClient.Tests;

public class ServiceManagementTests : IClassFixture<StandInServer>
{
    /// <summary>
    /// One fixture instance serves the whole class, so data from other tests stays visible; this is
    /// why list checks use Contains and relative pages rather than exact counts.
    /// </summary>
    private readonly StandInServer _server;

    public ServiceManagementTests(StandInServer server) => _server = server;

    [Fact]
    public async Task Register_get_update_activate_deactivate_and_list_services()
    {
        using var provider = _server.CreateClient();
        var management = StandInServer.Get<IServiceManagementService>(provider);
        // The "N" format gives 32 hex digits with no hyphens, which keeps the code unique on the
        // shared server, where a repeated code fails as the next steps show.
        var code = $"billing-{Guid.NewGuid():N}";

        var registered = await management.RegisterServiceAsync(code, "Billing", "Invoices");
        Assert.True(registered.Success, registered.Message);
        Assert.Equal((code, "Billing", "Invoices", ServiceStatus.Active),
            (registered.Service!.Code, registered.Service.Name, registered.Service.Description, registered.Service.Status));
        // A second registration with the same code reports failure through Success rather than
        // throwing.
        Assert.False((await management.RegisterServiceAsync(code, "Again", "")).Success);
        // A second service guarantees the full list has at least two entries, which the page-2
        // check below needs.
        var other = (await management.RegisterServiceAsync($"other-{Guid.NewGuid():N}", "Other", "")).Service!;

        var id = registered.Service.Id;
        Assert.True((await management.UpdateServiceAsync(id, "Billing 2", "Payments")).Success);
        // Deactivating before the single read lets one GetServiceAsync confirm both the edited
        // fields and the Inactive status.
        Assert.True((await management.DeactivateServiceAsync(id)).Success);
        var updated = (await management.GetServiceAsync(id)).Service!;
        Assert.Equal(("Billing 2", "Payments", ServiceStatus.Inactive), (updated.Name, updated.Description, updated.Status));
        Assert.True((await management.ActivateServiceAsync(id)).Success);
        Assert.Equal(ServiceStatus.Active, (await management.GetServiceAsync(id)).Service!.Status);
        // Unknown ids fail through Success = false, not an exception.
        Assert.False((await management.GetServiceAsync("no-such-service")).Success);
        Assert.False((await management.ActivateServiceAsync("no-such-service")).Success);

        // Page numbers start at 1, and a page size of 1000 stands in for the whole list. With
        // pageSize 1, page 2 must hold the item at index 1 of the full list, so the server's order
        // has to be the same across both calls. TotalCount counts every service, not just the
        // page.
        var all = await management.ListServicesAsync(1, 1000);
        Assert.Contains(all.Services, s => s.Id == id);
        Assert.Contains(all.Services, s => s.Id == other.Id);
        var second = await management.ListServicesAsync(2, 1);
        Assert.Equal(all.Services[1].Id, Assert.Single(second.Services).Id);
        Assert.Equal(all.Services.Count, second.TotalCount);
    }

    [Fact]
    public async Task A_service_that_regenerates_its_credentials_logs_in_only_with_the_new_ones()
    {
        using var admin = _server.CreateClient();
        // CreateAsync has already regenerated once, so first holds the current credentials, and
        // this second regeneration must invalidate them.
        var (service, first) = await RegisteredService.CreateAsync(admin, "crm");
        var second = (await StandInServer.Get<IServiceManagementService>(admin).RegenerateCredentialsAsync(service.Id)).Credentials!;
        Assert.NotEqual(first.ApiSecret, second.ApiSecret);

        // A token request with stale credentials throws AuthenticationException instead of
        // returning a failed result.
        using var withOld = _server.CreateClient(o => RegisteredService.SignInAs(o, service, first));
        await Assert.ThrowsAsync<AuthenticationException>(() =>
            StandInServer.Get<IServiceToServiceAuthenticationService>(withOld).GetServiceTokenAsync());
        using var withNew = _server.CreateClient(o => RegisteredService.SignInAs(o, service, second));
        Assert.False(string.IsNullOrEmpty(await StandInServer.Get<IServiceToServiceAuthenticationService>(withNew).GetServiceTokenAsync()));
    }

    [Fact]
    public async Task Service_permissions_are_assigned_listed_with_their_date_and_removed()
    {
        using var provider = _server.CreateClient();
        var management = StandInServer.Get<IServiceManagementService>(provider);
        var service = (await management.RegisterServiceAsync($"docs-{Guid.NewGuid():N}", "Docs", "")).Service!;
        // CreatePermission returns the new permission's id, which is what the assign and remove
        // calls take.
        var permissionId = await CreatePermission(provider, "docs.read");

        Assert.False((await management.AssignPermissionToServiceAsync(service.Id, "no-such-permission")).Success);
        Assert.True((await management.AssignPermissionToServiceAsync(service.Id, permissionId)).Success);
        var listed = Assert.Single((await management.GetServicePermissionsAsync(service.Id)).Permissions);
        Assert.Equal((permissionId, "docs.read", service.Id), (listed.Id, listed.Code, listed.ServiceId));
        // The server sets the creation time, so it is checked against a window of one minute
        // either side of UTC now.
        Assert.InRange(listed.CreateDate, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));

        Assert.True((await management.RemovePermissionFromServiceAsync(service.Id, permissionId)).Success);
        Assert.Empty((await management.GetServicePermissionsAsync(service.Id)).Permissions);
        // Once the permission is removed, a second removal of the same pair fails.
        Assert.False((await management.RemovePermissionFromServiceAsync(service.Id, permissionId)).Success);
        Assert.False((await management.GetServicePermissionsAsync("no-such-service")).Success);
    }

    [Fact]
    public async Task Batch_validation_checks_each_code_against_the_target_services_permissions()
    {
        using var provider = _server.CreateClient();
        var management = StandInServer.Get<IServiceManagementService>(provider);
        var auth = StandInServer.Get<IAuthenticationService>(provider);
        var service = (await management.RegisterServiceAsync($"files-{Guid.NewGuid():N}", "Files", "")).Service!;
        await management.AssignPermissionToServiceAsync(service.Id, await CreatePermission(provider, "files.read"));

        // Only files.read is assigned, so the batch holds one entry per code with only that one
        // granted, and HasAllAccess is false.
        var result = await auth.ValidateServiceAccessBatchAsync(service.Id, new List<string> { "files.read", "files.write" });
        Assert.False(result.HasAllAccess);
        Assert.Equal(service.Id, result.ServiceId);
        Assert.True(result.Validations.Single(v => v.PermissionCode == "files.read").HasAccess);
        Assert.False(result.Validations.Single(v => v.PermissionCode == "files.write").HasAccess);
        Assert.True((await auth.ValidateServiceAccessBatchAsync(service.Id, new List<string> { "files.read" })).HasAllAccess);
        // An unknown service makes the batch call throw rather than return a result.
        await Assert.ThrowsAsync<AuthenticationException>(() => auth.ValidateServiceAccessBatchAsync("no-such-service", new List<string> { "x" }));
    }

    [Fact]
    public async Task Usage_statistics_count_the_calls_made_to_a_service_within_the_dates()
    {
        using var admin = _server.CreateClient();
        var management = StandInServer.Get<IServiceManagementService>(admin);
        var (caller, credentials) = await RegisteredService.CreateAsync(admin, "caller");
        var target = (await management.RegisterServiceAsync($"target-{Guid.NewGuid():N}", "Target", "")).Service!;
        // "u" plus 32 hex digits is 33 characters, and [..20] keeps the first 20.
        var user = (await StandInServer.Get<IUserRegistrationService>(admin)
            .RegisterUserAsync($"u{Guid.NewGuid():N}"[..20], "u@x", "Secret#123")).User!;

        using var callerClient = _server.CreateClient(o => RegisteredService.SignInAs(o, caller, credentials));
        var s2s = StandInServer.Get<IServiceToServiceAuthenticationService>(callerClient);
        // Three calls reach the target. r1 comes before any grant and fails. r2 comes after the
        // grant and succeeds. The user check fails because the user holds no role there. That
        // gives totals of 3 requests, 1 successful and 2 failed, with 2 from the caller and 1 from
        // the user.
        var token = await s2s.GetServiceTokenAsync();
        await s2s.ValidateAccessFromTokenAsync(token, target.Id, "r1");
        await management.GrantServiceToServicePermissionAsync(caller.Id, target.Id, "target.call");
        await s2s.ValidateAccessFromTokenAsync(token, target.Id, "r2");
        await management.CheckUserAccessToServiceAsync(target.Id, user.Id);

        var stats = (await management.GetServiceUsageStatsAsync(target.Id)).Stats!;
        Assert.Equal((3L, 1L, 2L), (stats.TotalRequests, stats.SuccessfulRequests, stats.FailedRequests));
        Assert.Equal((caller.Id, 2L), (Assert.Single(stats.UsageByCaller).ServiceId, stats.UsageByCaller[0].RequestCount));
        Assert.Equal((user.Id, 1L), (Assert.Single(stats.UsageByUser).UserId, stats.UsageByUser[0].RequestCount));
        // A second argument one hour ahead of now leaves every recorded call outside the range, so
        // the total is 0.
        var later = (await management.GetServiceUsageStatsAsync(target.Id, DateTime.UtcNow.AddHours(1))).Stats!;
        Assert.Equal(0L, later.TotalRequests);
    }

    [Fact]
    public async Task Service_to_service_grants_are_granted_listed_by_page_and_revoked()
    {
        using var provider = _server.CreateClient();
        var management = StandInServer.Get<IServiceManagementService>(provider);
        var source = (await management.RegisterServiceAsync($"src-{Guid.NewGuid():N}", "Source", "")).Service!;
        var target = (await management.RegisterServiceAsync($"dst-{Guid.NewGuid():N}", "Target", "")).Service!;
        var expiry = DateTime.UtcNow.AddDays(1);

        Assert.True((await management.GrantServiceToServicePermissionAsync(source.Id, target.Id, "orders.read", "nightly sync", expiry)).Success);
        Assert.True((await management.GrantServiceToServicePermissionAsync(source.Id, target.Id, "orders.write")).Success);
        // A grant whose expiry is already past is still accepted, but the list below leaves it
        // out, which leaves exactly two grants.
        Assert.True((await management.GrantServiceToServicePermissionAsync(source.Id, target.Id, "old", null, DateTime.UtcNow.AddDays(-1))).Success);
        Assert.False((await management.GrantServiceToServicePermissionAsync(source.Id, "no-such-service", "x")).Success);

        var grants = (await management.ListServiceToServicePermissionsAsync(source.Id)).Permissions;
        Assert.Equal(new[] { "orders.read", "orders.write" }, grants.Select(g => g.PermissionCode));
        Assert.Equal(("nightly sync", target.Id), (grants[0].Description, grants[0].TargetServiceId));
        // A one-second tolerance allows the stored expiry to differ slightly from the value sent.
        Assert.Equal(expiry, grants[0].ExpirationDate!.Value, TimeSpan.FromSeconds(1));
        Assert.Null(grants[1].ExpirationDate);
        // Filtering by target alone (source null) over the same two live grants, page 2 of size 1
        // returns the second one.
        var page2 = await management.ListServiceToServicePermissionsAsync(null, target.Id, page: 2, pageSize: 1);
        Assert.Equal("orders.write", Assert.Single(page2.Permissions).PermissionCode);

        // Revocation takes the grant's own id, not the service ids.
        Assert.True((await management.RevokeServiceToServicePermissionAsync(grants[0].Id)).Success);
        Assert.Equal("orders.write", Assert.Single((await management.ListServiceToServicePermissionsAsync(source.Id)).Permissions).PermissionCode);
        Assert.False((await management.RevokeServiceToServicePermissionAsync("no-such-grant")).Success);
    }

    [Fact]
    public async Task Access_reads_follow_the_users_roles_in_the_service()
    {
        using var provider = _server.CreateClient();
        var management = StandInServer.Get<IServiceManagementService>(provider);
        var service = (await management.RegisterServiceAsync($"hr-{Guid.NewGuid():N}", "HR", "")).Service!;
        var user = (await StandInServer.Get<IUserRegistrationService>(provider)
            .RegisterUserAsync($"u{Guid.NewGuid():N}"[..20], "u@x", "Secret#123")).User!;

        // With no role in the service, the call itself succeeds, but HasAccess is false and a
        // denial reason is given.
        var check = await management.CheckUserAccessToServiceAsync(service.Id, user.Id);
        Assert.True(check.Success);
        Assert.False(check.HasAccess);
        Assert.False(string.IsNullOrEmpty(check.DenialReason));
        Assert.Empty((await management.GetServiceAccessibleUsersAsync(service.Id)).Users);
        Assert.Empty((await management.GetUserServicesAsync(user.Id)).Services);

        // A role created for this service and assigned in it is enough to grant access, and that
        // role's name shows up in the accessible-users list.
        var role = (await StandInServer.Get<IRoleService>(provider).CreateRoleAsync("recruiter", "", service.Id)).Role!;
        await StandInServer.Get<IUserRoleService>(provider).AssignRoleToUserAsync(user.Id, role.Id, service.Id);
        Assert.True((await management.CheckUserAccessToServiceAsync(service.Id, user.Id)).HasAccess);
        var accessible = Assert.Single((await management.GetServiceAccessibleUsersAsync(service.Id)).Users);
        Assert.Equal((user.Id, "recruiter"), (accessible.UserId, Assert.Single(accessible.Roles).Name));
        Assert.Equal(service.Id, Assert.Single((await management.GetUserServicesAsync(user.Id)).Services).ServiceId);
    }

    [Fact]
    public async Task User_access_reads_are_cached_and_a_different_filter_reaches_the_server()
    {
        using var provider = _server.CreateClient();
        var management = StandInServer.Get<IServiceManagementService>(provider);
        var access = StandInServer.Get<IServiceUserAccessService>(provider);
        var service = (await management.RegisterServiceAsync($"wiki-{Guid.NewGuid():N}", "Before", "")).Service!;
        var user = (await StandInServer.Get<IUserRegistrationService>(provider)
            .RegisterUserAsync($"u{Guid.NewGuid():N}"[..20], "u@x", "Secret#123")).User!;

        // These first reads fill the client-side cache before the rename, so identical calls
        // afterwards still return "Before".
        Assert.Equal("Before", (await access.GetServiceAccessibleUsersAsync(service.Id)).ServiceName);
        var check = await access.CheckUserAccessToServiceAsync(user.Id, service.Id);
        Assert.Equal(("Before", false, user.Username), (check.ServiceName, check.HasAccess, check.Username));
        await management.UpdateServiceAsync(service.Id, "After", "");

        Assert.Equal("Before", (await access.GetServiceAccessibleUsersAsync(service.Id)).ServiceName);
        // Changing pageSize, or passing the extra third argument below, changes the cached
        // request, so those calls reach the server and see "After".
        Assert.Equal("After", (await access.GetServiceAccessibleUsersAsync(service.Id, pageSize: 10)).ServiceName);
        Assert.Equal("Before", (await access.CheckUserAccessToServiceAsync(user.Id, service.Id)).ServiceName);
        Assert.Equal("After", (await access.CheckUserAccessToServiceAsync(user.Id, service.Id, "org-1")).ServiceName);
        // The server counted two access checks of the three reads.
        Assert.Equal(2L, (await management.GetServiceUsageStatsAsync(service.Id)).Stats!.TotalRequests);

        var services = await access.GetUserServicesAsync(user.Id);
        // The user holds no roles, so the list of services is empty, while the user id and
        // username still come back.
        Assert.Equal((user.Id, user.Username, 0), (services.UserId, services.Username, services.Services.Count));
        Assert.False((await access.GetUserServicesAsync("no-such-user")).Success);
    }

    /// <summary>
    /// Passes the code as both of the first two arguments and returns the created permission's id.
    /// </summary>
    private static async Task<string> CreatePermission(ServiceProvider provider, string code) =>
        (await StandInServer.Get<IPermissionService>(provider).CreatePermissionAsync(code, code, "", "catalogue")).Permission!.Id;
}

/// <summary>
/// Registers a service through the library and signs a client container in as that service.
/// </summary>
internal static class RegisteredService
{
    /// <summary>
    /// Registers with the name plus a GUID as its code and the name as its display name, then
    /// regenerates credentials at once, so the pair returned is the one the service must log in
    /// with.
    /// </summary>
    public static async Task<(ServiceInfo Service, ServiceCredentials Credentials)> CreateAsync(ServiceProvider admin, string name)
    {
        var management = StandInServer.Get<IServiceManagementService>(admin);
        var service = (await management.RegisterServiceAsync($"{name}-{Guid.NewGuid():N}", name, "")).Service!;
        return (service, (await management.RegenerateCredentialsAsync(service.Id)).Credentials!);
    }

    /// <summary>
    /// Used as the configure callback of CreateClient; sets the four options that make the
    /// container authenticate as the given service.
    /// </summary>
    public static void SignInAs(AuthClientOptions options, ServiceInfo service, ServiceCredentials credentials)
    {
        options.ServiceId = service.Id;
        options.ServiceCode = service.Code;
        options.ApiKey = credentials.ApiKey;
        options.ApiSecret = credentials.ApiSecret;
    }
}
