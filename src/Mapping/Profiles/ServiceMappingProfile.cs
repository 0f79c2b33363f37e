using AuthClient.Extensions;
using AuthClient.Models.Service;
using AuthClient.Models.ServiceAccess;
using AuthClient.Models.ServiceToService;
using AuthServer.Contracts;

namespace AuthClient.Mapping.Profiles;

/// <summary>
/// Профиль маппинга сервисов, S2S разрешений и пользователей с доступом к сервису
/// </summary>
public class ServiceMappingProfile : CommonMappingProfile
{
    /// <summary>
    /// Members map by name. The contract status becomes the client ServiceStatus through the
    /// switch in EnumMappingExtensions, and a grant's expiration_date (Unix seconds, 0 = none)
    /// becomes a nullable date. The roles of an accessible user go through the RoleDto map of
    /// RoleMappingProfile.
    /// </summary>
    public ServiceMappingProfile()
    {
        CreateMap<ServiceDto, ServiceInfo>()
            .ForMember(dest => dest.Status, opt => opt.MapFrom(src => src.Status.ToClientEnum()));

        MapNullableUnixTimestamp(CreateMap<ServiceToServicePermissionDto, ServiceToServicePermission>(),
            dest => dest.ExpirationDate, src => src.ExpirationDate);

        CreateMap<ServiceAccessibleUserDto, ServiceAccessibleUser>();
    }
}
