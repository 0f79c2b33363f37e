/*
 * Tests the service-module client: creating, editing, enabling, listing and deleting modules, then
 * linking a module into another service and changing and removing that link. Each test registers
 * its services with GUID-suffixed codes on the shared StandInServer, so module codes only need to
 * be unique within their own service.
 */
using AuthClient.Services.Interfaces;

namespace AuthClient.Tests;

public class ServiceModuleTests : IClassFixture<StandInServer>
{
    private readonly StandInServer _server;

    public ServiceModuleTests(StandInServer server) => _server = server;

    [Fact]
    public async Task Modules_are_created_read_updated_switched_listed_and_deleted()
    {
        using var provider = _server.CreateClient();
        var modules = StandInServer.Get<IServiceModuleService>(provider);
        var service = (await StandInServer.Get<IServiceManagementService>(provider)
            .RegisterServiceAsync($"shop-{Guid.NewGuid():N}", "Shop", "")).Service!;

        // The trailing 3 becomes DefaultDisplayOrder, and a new module starts enabled.
        var created = (await modules.CreateServiceModuleAsync("cart", "Cart", "Basket", service.Id, 3)).Module!;
        Assert.Equal(("cart", "Cart", "Basket", service.Id, 3, true),
            (created.Code, created.Name, created.Description, created.ServiceId, created.DefaultDisplayOrder, created.IsEnabled));
        // Reusing a module code within the same service fails.
        Assert.False((await modules.CreateServiceModuleAsync("cart", "Again", "", service.Id)).Success);
        var other = (await modules.CreateServiceModuleAsync("checkout", "Checkout", "", service.Id, 1)).Module!;

        Assert.True((await modules.DeactivateServiceModuleAsync(created.Id)).Success);
        // Updating name, description and display order leaves IsEnabled as the earlier
        // deactivation set it.
        var updated = (await modules.UpdateServiceModuleAsync(created.Id, "Cart 2", "Bag", 5)).Module!;
        Assert.Equal(("Cart 2", "Bag", 5, false), (updated.Name, updated.Description, updated.DefaultDisplayOrder, updated.IsEnabled));
        Assert.Equal("Cart 2", (await modules.GetServiceModuleAsync(created.Id)).Module!.Name);
        // The per-service list leaves out disabled modules, so only checkout appears.
        Assert.Equal(new[] { other.Id }, (await modules.GetServiceModulesByServiceAsync(service.Id)).Modules.Select(m => m.Id));
        Assert.True((await modules.ActivateServiceModuleAsync(created.Id)).Success);
        // Once both are enabled, checkout (order 1) comes before cart (order 5) even though cart
        // was created first, which matches sorting by display order.
        Assert.Equal(new[] { other.Id, created.Id }, (await modules.GetServiceModulesByServiceAsync(service.Id)).Modules.Select(m => m.Id));

        var all = await modules.ListServiceModulesAsync(1, 1000);
        Assert.Contains(all.Modules, m => m.Id == created.Id);
        // With pageSize 1, page 2 must match index 1 of the full list.
        Assert.Equal(all.Modules[1].Id, Assert.Single((await modules.ListServiceModulesAsync(2, 1)).Modules).Id);

        Assert.True((await modules.DeleteServiceModuleAsync(created.Id)).Success);
        Assert.False((await modules.GetServiceModuleAsync(created.Id)).Success);
        // After deletion, both the read and a repeat delete fail.
        Assert.False((await modules.DeleteServiceModuleAsync(created.Id)).Success);
    }

    [Fact]
    public async Task A_module_is_linked_to_a_service_with_all_its_settings_then_updated_listed_and_unlinked()
    {
        using var provider = _server.CreateClient();
        var modules = StandInServer.Get<IServiceModuleService>(provider);
        var management = StandInServer.Get<IServiceManagementService>(provider);
        var owner = (await management.RegisterServiceAsync($"owner-{Guid.NewGuid():N}", "Owner", "")).Service!;
        var host = (await management.RegisterServiceAsync($"host-{Guid.NewGuid():N}", "Host", "")).Service!;
        var module = (await modules.CreateServiceModuleAsync("reports", "Reports", "", owner.Id)).Module!;
        // A fixed UTC instant lets the stored start and end dates be compared exactly.
        var start = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        var link = (await modules.LinkModuleToServiceAsync(host.Id, module.Id, 7, true, "My reports", "Linked",
            "region=eu", "{\"a\":1}", true, start, start.AddYears(1))).Link!;
        // SourceModuleId holds the module id, and TargetModuleId holds the host service's id.
        Assert.Equal((module.Id, host.Id, 7, true, "My reports", "Linked", "region=eu", "{\"a\":1}", true),
            (link.SourceModuleId, link.TargetModuleId, link.DisplayOrder, link.IsEnabled, link.CustomName, link.Description,
             link.Constraints, link.Parameters, link.RequiresExtraPermission));
        Assert.Equal((start, start.AddYears(1)), (link.StartDate!.Value, link.EndDate!.Value));
        Assert.False((await modules.LinkModuleToServiceAsync(host.Id, "no-such-module", 0)).Success);
        // Linking makes the owner's module appear in the host service's module list.
        Assert.Equal(new[] { module.Id }, (await modules.GetServiceModulesByServiceAsync(host.Id)).Modules.Select(m => m.Id));

        // Only the link type and enabled flag are passed, so display order 7 and the custom name
        // keep their stored values.
        var updated = (await modules.UpdateServiceModuleLinkAsync(link.Id, "custom", isEnabled: false)).Link!;
        Assert.Equal(("custom", false, 7, "My reports"), (updated.LinkType, updated.IsEnabled, updated.DisplayOrder, updated.CustomName));
        Assert.False((await modules.GetServiceModuleLinkAsync(link.Id)).Link!.IsEnabled);
        // The arguments left out keep the stored link type, description and parameters.
        updated = (await modules.UpdateServiceModuleLinkAsync(link.Id, isEnabled: false)).Link!;
        Assert.Equal(("custom", "Linked", "{\"a\":1}"), (updated.LinkType, updated.Description, updated.Parameters));
        // A disabled link hides the module from the host's list and from the default, active-only
        // link listing.
        Assert.Empty((await modules.GetServiceModulesByServiceAsync(host.Id)).Modules);
        Assert.Empty((await modules.ListServiceModuleLinksAsync(module.Id)).Links);
        var inactiveToo = await modules.ListServiceModuleLinksAsync(module.Id, activeOnly: false);
        // With activeOnly false, the disabled link is listed again, and TotalCount is 1.
        Assert.Equal((link.Id, 1), (Assert.Single(inactiveToo.Links).Id, inactiveToo.TotalCount));

        Assert.True((await modules.UnlinkModuleFromServiceAsync(link.Id)).Success);
        Assert.False((await modules.GetServiceModuleLinkAsync(link.Id)).Success);
        // Once unlinked, both the read and a second unlink fail.
        Assert.False((await modules.UnlinkModuleFromServiceAsync(link.Id)).Success);
    }
}
