// Stand-in for the authorization server: ServiceModuleService, in memory. Modules and their links
// to services live in Store.Services.cs; a link's source_module_id is the module and its
// target_module_id the service.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class ServiceModuleServiceImpl : ServiceModuleService.ServiceModuleServiceBase
{
    private readonly Store _store;

    public ServiceModuleServiceImpl(Store store)
    {
        _store = store;
    }

    // ---- Modules ----

    public override Task<CreateServiceModuleResponse> CreateServiceModule(CreateServiceModuleRequest request, ServerCallContext context)
    {
        if (!_store.Services.ContainsKey(request.ServiceId))
        {
            return Task.FromResult(new CreateServiceModuleResponse { Success = false, Message = "Service not found" });
        }
        if (string.IsNullOrWhiteSpace(request.Code)
            || _store.ServiceModules.Values.Any(m => m.ServiceId == request.ServiceId && m.Code == request.Code))
        {
            return Task.FromResult(new CreateServiceModuleResponse { Success = false, Message = $"Module code '{request.Code}' is empty or taken in the service" });
        }

        var module = new ServiceModuleDto
        {
            Id = Store.NewId(),
            Code = request.Code,
            Name = request.Name,
            Description = request.Description,
            ServiceId = request.ServiceId,
            Version = request.Version,
            Path = request.Path,
            Configuration = request.Configuration,
            LoadOrder = request.LoadOrder,
            AdditionalInfo = request.AdditionalInfo,
            Url = request.Url,
            IsEnabled = true
        };
        _store.ServiceModules[module.Id] = module;
        return Task.FromResult(new CreateServiceModuleResponse { Success = true, Message = "Module created", Module = module });
    }

    public override Task<GetServiceModuleResponse> GetServiceModule(GetServiceModuleRequest request, ServerCallContext context)
    {
        return Task.FromResult(_store.ServiceModules.TryGetValue(request.ModuleId, out var module)
            ? new GetServiceModuleResponse { Success = true, Message = "Module found", Module = module }
            : new GetServiceModuleResponse { Success = false, Message = "Module not found" });
    }

    public override Task<UpdateServiceModuleResponse> UpdateServiceModule(UpdateServiceModuleRequest request, ServerCallContext context)
    {
        if (!_store.ServiceModules.TryGetValue(request.ModuleId, out var module))
        {
            return Task.FromResult(new UpdateServiceModuleResponse { Success = false, Message = "Module not found" });
        }

        module.Name = request.Name;
        module.Description = request.Description;
        module.Version = request.Version;
        module.Path = request.Path;
        module.Configuration = request.Configuration;
        module.LoadOrder = request.LoadOrder;
        module.AdditionalInfo = request.AdditionalInfo;
        module.Url = request.Url;
        module.IsEnabled = request.IsEnabled;
        return Task.FromResult(new UpdateServiceModuleResponse { Success = true, Message = "Module updated", Module = module });
    }

    public override Task<DeleteServiceModuleResponse> DeleteServiceModule(DeleteServiceModuleRequest request, ServerCallContext context)
    {
        if (!_store.ServiceModules.TryRemove(request.ModuleId, out _))
        {
            return Task.FromResult(new DeleteServiceModuleResponse { Success = false, Message = "Module not found" });
        }

        foreach (var link in _store.ServiceModuleLinks.Values.Where(l => l.SourceModuleId == request.ModuleId).ToList())
        {
            _store.ServiceModuleLinks.TryRemove(link.Id, out _);
        }
        return Task.FromResult(new DeleteServiceModuleResponse { Success = true, Message = "Module deleted" });
    }

    public override Task<ActivateServiceModuleResponse> ActivateServiceModule(ActivateServiceModuleRequest request, ServerCallContext context)
    {
        var found = SetEnabled(request.ModuleId, true);
        return Task.FromResult(new ActivateServiceModuleResponse { Success = found, Message = found ? "Module activated" : "Module not found" });
    }

    public override Task<DeactivateServiceModuleResponse> DeactivateServiceModule(DeactivateServiceModuleRequest request, ServerCallContext context)
    {
        var found = SetEnabled(request.ModuleId, false);
        return Task.FromResult(new DeactivateServiceModuleResponse { Success = found, Message = found ? "Module deactivated" : "Module not found" });
    }

    public override Task<ListServiceModulesResponse> ListServiceModules(ListServiceModulesRequest request, ServerCallContext context)
    {
        var all = Ordered(_store.ServiceModules.Values).ToList();
        var response = new ListServiceModulesResponse { TotalCount = all.Count };
        response.Modules.AddRange(Store.Page(all, request.Page, request.PageSize));
        return Task.FromResult(response);
    }

    public override Task<GetServiceModulesByServiceResponse> GetServiceModulesByService(GetServiceModulesByServiceRequest request, ServerCallContext context)
    {
        // The service's own modules, and the modules linked to it.
        var linkedIds = _store.ServiceModuleLinks.Values
            .Where(l => l.TargetModuleId == request.ServiceId && (!request.ActiveOnly || l.IsEnabled))
            .Select(l => l.SourceModuleId).ToHashSet();
        var modules = Ordered(_store.ServiceModules.Values
            .Where(m => (m.ServiceId == request.ServiceId || linkedIds.Contains(m.Id)) && (!request.ActiveOnly || m.IsEnabled))).ToList();
        var response = new GetServiceModulesByServiceResponse { TotalCount = modules.Count };
        response.Modules.AddRange(modules);
        return Task.FromResult(response);
    }

    // ---- Module-to-service links ----

    public override Task<CreateServiceModuleLinkResponse> CreateServiceModuleLink(CreateServiceModuleLinkRequest request, ServerCallContext context)
    {
        if (!_store.ServiceModules.ContainsKey(request.SourceModuleId) || !_store.Services.ContainsKey(request.TargetModuleId))
        {
            return Task.FromResult(new CreateServiceModuleLinkResponse { Success = false, Message = "Module or service not found" });
        }

        var link = new ServiceModuleLinkDto
        {
            Id = Store.NewId(),
            SourceModuleId = request.SourceModuleId,
            TargetModuleId = request.TargetModuleId,
            LinkType = request.LinkType,
            Description = request.Description,
            Parameters = request.Parameters,
            IsEnabled = request.IsEnabled,
            DisplayOrder = request.DisplayOrder,
            CustomName = request.CustomName,
            Constraints = request.Constraints,
            RequiresExtraPermission = request.RequiresExtraPermission,
            StartDate = request.StartDate,
            EndDate = request.EndDate
        };
        _store.ServiceModuleLinks[link.Id] = link;
        return Task.FromResult(new CreateServiceModuleLinkResponse { Success = true, Message = "Link created", Link = link });
    }

    public override Task<GetServiceModuleLinkResponse> GetServiceModuleLink(GetServiceModuleLinkRequest request, ServerCallContext context)
    {
        return Task.FromResult(_store.ServiceModuleLinks.TryGetValue(request.LinkId, out var link)
            ? new GetServiceModuleLinkResponse { Success = true, Message = "Link found", Link = link }
            : new GetServiceModuleLinkResponse { Success = false, Message = "Link not found" });
    }

    public override Task<UpdateServiceModuleLinkResponse> UpdateServiceModuleLink(UpdateServiceModuleLinkRequest request, ServerCallContext context)
    {
        if (!_store.ServiceModuleLinks.TryGetValue(request.LinkId, out var link))
        {
            return Task.FromResult(new UpdateServiceModuleLinkResponse { Success = false, Message = "Link not found" });
        }

        link.LinkType = request.LinkType;
        link.Description = request.Description;
        link.Parameters = request.Parameters;
        link.IsEnabled = request.IsEnabled;
        return Task.FromResult(new UpdateServiceModuleLinkResponse { Success = true, Message = "Link updated", Link = link });
    }

    public override Task<DeleteServiceModuleLinkResponse> DeleteServiceModuleLink(DeleteServiceModuleLinkRequest request, ServerCallContext context)
    {
        var removed = _store.ServiceModuleLinks.TryRemove(request.LinkId, out _);
        return Task.FromResult(new DeleteServiceModuleLinkResponse { Success = removed, Message = removed ? "Link deleted" : "Link not found" });
    }

    public override Task<ListServiceModuleLinksResponse> ListServiceModuleLinks(ListServiceModuleLinksRequest request, ServerCallContext context)
    {
        var links = _store.ServiceModuleLinks.Values
            .Where(l => (request.ModuleId == "" || l.SourceModuleId == request.ModuleId) && (!request.ActiveOnly || l.IsEnabled))
            .OrderBy(l => l.TargetModuleId).ThenBy(l => l.DisplayOrder).ThenBy(l => l.Id)
            .ToList();
        var response = new ListServiceModuleLinksResponse { TotalCount = links.Count };
        response.Links.AddRange(Store.Page(links, request.Page, request.PageSize));
        return Task.FromResult(response);
    }

    // ---- Helpers ----

    private bool SetEnabled(string moduleId, bool enabled)
    {
        if (!_store.ServiceModules.TryGetValue(moduleId, out var module))
        {
            return false;
        }

        module.IsEnabled = enabled;
        return true;
    }

    private static IEnumerable<ServiceModuleDto> Ordered(IEnumerable<ServiceModuleDto> modules) =>
        modules.OrderBy(m => m.ServiceId).ThenBy(m => m.LoadOrder).ThenBy(m => m.Code, StringComparer.Ordinal);
}
