using AuthClient.Models.Role;
using AuthServer.Contracts;

namespace AuthClient.Mapping.Profiles;

/// <summary>
/// Профиль маппинга ролей и разрешений
/// </summary>
public class RoleMappingProfile : CommonMappingProfile
{
    /// <summary>
    /// RoleDto and PermissionDto carry create_date as Unix seconds; it goes through the
    /// converter of CommonMappingProfile (0 or less gives DateTime.MinValue). Every other member
    /// maps by name.
    /// </summary>
    public RoleMappingProfile()
    {
        MapUnixTimestamp(CreateMap<RoleDto, RoleInfo>(),
            dest => dest.CreateDate, src => src.CreateDate);

        MapUnixTimestamp(CreateMap<PermissionDto, PermissionInfo>(),
            dest => dest.CreateDate, src => src.CreateDate);
    }
}
