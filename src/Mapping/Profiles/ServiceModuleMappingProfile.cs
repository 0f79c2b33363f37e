using AuthClient.Extensions;
using AuthClient.Models.ServiceModule;
using AuthServer.Contracts;
using AutoMapper;

namespace AuthClient.Mapping.Profiles;

/// <summary>
/// Профиль маппинга модулей сервиса и их связей
/// </summary>
public class ServiceModuleMappingProfile : Profile
{
    /// <summary>
    /// Members map by name; the module's load_order is the client's DefaultDisplayOrder, and a
    /// link's start_date and end_date (Unix seconds, 0 = none) become nullable dates.
    /// </summary>
    public ServiceModuleMappingProfile()
    {
        CreateMap<ServiceModuleDto, ServiceModuleInfo>()
            .ForMember(dest => dest.DefaultDisplayOrder, opt => opt.MapFrom(src => src.LoadOrder));

        CreateMap<ServiceModuleLinkDto, ServiceModuleLink>()
            .ForMember(dest => dest.StartDate, opt => opt.MapFrom(src => src.StartDate.ToNullableDateTime()))
            .ForMember(dest => dest.EndDate, opt => opt.MapFrom(src => src.EndDate.ToNullableDateTime()));
    }
}
