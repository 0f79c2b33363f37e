/*
 * Registers two AutoMapper maps from gRPC contract types to client models: OrganizationDto to
 * OrganizationInfo, and UserAssignmentDto to UserAssignment. Each member is mapped explicitly.
 * Optional ids and texts go through string.IsNullOrEmpty, so "" and null both become null. Enum
 * values arrive as integers and are cast, and dates use the ToDateTime and ToNullableDateTime
 * extensions. The alias makes UserAssignmentType in the cast below mean the client enum.
 */
using AuthClient.Extensions;
using AuthClient.Models.Organization;
using AuthServer.Contracts;
using AutoMapper;
using UserAssignmentType = AuthClient.Models.Organization.UserAssignmentType;

namespace AuthClient.Mapping.Profiles;

/// <summary>
/// Профиль маппинга организаций и назначений пользователей (gRPC DTO -> модели клиента)
/// </summary>
public class OrganizationMappingProfile : Profile
{
    /// <summary>
    /// An empty parent id becomes null, as in the hand-written map of
    /// UserOrganizationService.GetUserOrganizationsAsync; empty optional assignment fields become
    /// null as well. Dates arrive as unix seconds; 0 means no date.
    /// </summary>
    public OrganizationMappingProfile()
    {
        // Description is copied as it is, so an empty description stays "" here, unlike in the
        // department map. Only ParentOrganizationId is turned to null; for example, "" becomes
        // null.
        CreateMap<OrganizationDto, OrganizationInfo>()
            .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
            .ForMember(dest => dest.Code, opt => opt.MapFrom(src => src.Code))
            .ForMember(dest => dest.Name, opt => opt.MapFrom(src => src.Name))
            .ForMember(dest => dest.Description, opt => opt.MapFrom(src => src.Description))
            .ForMember(dest => dest.ParentOrganizationId, opt => opt.MapFrom(src =>
                string.IsNullOrEmpty(src.ParentOrganizationId) ? null : src.ParentOrganizationId))
            .ForMember(dest => dest.IsActive, opt => opt.MapFrom(src => src.IsActive))
            .ForMember(dest => dest.CreateDate, opt => opt.MapFrom(src => src.CreateDate.ToDateTime()));

        // DepartmentId, ServiceId, Notes, AccessRights, AdditionalData and ArchiveReason become
        // null when empty. UserId, OrganizationId, RoleId and PositionTitle are copied unchanged,
        // so an empty PositionTitle stays "". AssignmentType is a plain integer cast, so a number
        // the client enum does not define still maps, without an error, to an unnamed value.
        // StartDate and EndDate may come out null, while CreateDate, a non-nullable DateTime,
        // always gets a value.
        CreateMap<UserAssignmentDto, UserAssignment>()
            .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
            .ForMember(dest => dest.UserId, opt => opt.MapFrom(src => src.UserId))
            .ForMember(dest => dest.OrganizationId, opt => opt.MapFrom(src => src.OrganizationId))
            .ForMember(dest => dest.DepartmentId, opt => opt.MapFrom(src =>
                string.IsNullOrEmpty(src.DepartmentId) ? null : src.DepartmentId))
            .ForMember(dest => dest.RoleId, opt => opt.MapFrom(src => src.RoleId))
            .ForMember(dest => dest.ServiceId, opt => opt.MapFrom(src =>
                string.IsNullOrEmpty(src.ServiceId) ? null : src.ServiceId))
            .ForMember(dest => dest.AssignmentType, opt => opt.MapFrom(src => (UserAssignmentType)src.AssignmentType))
            .ForMember(dest => dest.PositionTitle, opt => opt.MapFrom(src => src.PositionTitle))
            .ForMember(dest => dest.IsPrimary, opt => opt.MapFrom(src => src.IsPrimary))
            .ForMember(dest => dest.StartDate, opt => opt.MapFrom(src => src.StartDate.ToNullableDateTime()))
            .ForMember(dest => dest.EndDate, opt => opt.MapFrom(src => src.EndDate.ToNullableDateTime()))
            .ForMember(dest => dest.Notes, opt => opt.MapFrom(src =>
                string.IsNullOrEmpty(src.Notes) ? null : src.Notes))
            .ForMember(dest => dest.AccessRights, opt => opt.MapFrom(src =>
                string.IsNullOrEmpty(src.AccessRights) ? null : src.AccessRights))
            .ForMember(dest => dest.AdditionalData, opt => opt.MapFrom(src =>
                string.IsNullOrEmpty(src.AdditionalData) ? null : src.AdditionalData))
            .ForMember(dest => dest.IsActive, opt => opt.MapFrom(src => src.IsActive))
            .ForMember(dest => dest.IsArchived, opt => opt.MapFrom(src => src.IsArchived))
            .ForMember(dest => dest.ArchiveReason, opt => opt.MapFrom(src =>
                string.IsNullOrEmpty(src.ArchiveReason) ? null : src.ArchiveReason))
            .ForMember(dest => dest.CreateDate, opt => opt.MapFrom(src => src.CreateDate.ToDateTime()));
    }
}
