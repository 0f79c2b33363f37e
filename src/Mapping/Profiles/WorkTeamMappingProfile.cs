/*
 * An AutoMapper profile that defines a single map from the server's WorkTeamDto to the client's
 * WorkTeamInfo and sets every destination member explicitly. Optional text fields turn empty
 * strings into null. The optional Unix-timestamp dates (start, end and modify) become null when
 * the value is zero or below. The remaining ids, names, counts and flags are copied unchanged. The
 * rules apply only once the profile is added to an AutoMapper configuration, after which
 * IMapper.Map uses them.
 */
using AutoMapper;
using AuthClient.Models.WorkTeam;
using AuthClient.Extensions;
using AuthServer.Contracts;

namespace AuthClient.Mapping.Profiles;

/// <summary>
/// Конфигурация маппинга объектов WorkTeam - AutoMapper упрощает сложную логику преобразования
/// </summary>
public class WorkTeamMappingProfile : Profile
{
    /// <summary>
    /// Rules are registered in the constructor, so they are fixed when the configuration is built.
    /// For example, a DTO with Description "", StartDate 0 and ModifyDate 1000 yields a null
    /// Description and a null StartDate, while ModifyDate is converted by
    /// TypeConversionExtensions.ToNullableDateTime. CreateDate has no such guard and is always
    /// passed to ToDateTime. IsChildWorkTeam is copied from the DTO rather than derived from
    /// ParentWorkTeamId.
    /// </summary>
    public WorkTeamMappingProfile()
    {
        // DTO -> маппинг в публичную модель
        CreateMap<WorkTeamDto, WorkTeamInfo>()
            .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
            .ForMember(dest => dest.Name, opt => opt.MapFrom(src => src.Name))
            .ForMember(dest => dest.Description, opt => opt.MapFrom(src => 
                string.IsNullOrEmpty(src.Description) ? null : src.Description))
            .ForMember(dest => dest.Code, opt => opt.MapFrom(src => src.Code))
            .ForMember(dest => dest.ExternalCode, opt => opt.MapFrom(src => 
                string.IsNullOrEmpty(src.ExternalCode) ? null : src.ExternalCode))
            .ForMember(dest => dest.OrganizationId, opt => opt.MapFrom(src => src.OrganizationId))
            .ForMember(dest => dest.OrganizationName, opt => opt.MapFrom(src => src.OrganizationName))
            .ForMember(dest => dest.ParentWorkTeamId, opt => opt.MapFrom(src => 
                string.IsNullOrEmpty(src.ParentWorkTeamId) ? null : src.ParentWorkTeamId))
            .ForMember(dest => dest.ParentWorkTeamName, opt => opt.MapFrom(src => 
                string.IsNullOrEmpty(src.ParentWorkTeamName) ? null : src.ParentWorkTeamName))
            .ForMember(dest => dest.DisplayOrder, opt => opt.MapFrom(src => src.DisplayOrder))
            .ForMember(dest => dest.StartDate, opt => opt.MapFrom(src => 
                src.StartDate > 0 ? TypeConversionExtensions.ToNullableDateTime(src.StartDate) : null))
            .ForMember(dest => dest.EndDate, opt => opt.MapFrom(src => 
                src.EndDate > 0 ? TypeConversionExtensions.ToNullableDateTime(src.EndDate) : null))
            .ForMember(dest => dest.EmployeeCount, opt => opt.MapFrom(src => src.EmployeeCount))
            .ForMember(dest => dest.ChildWorkTeamsCount, opt => opt.MapFrom(src => src.ChildWorkTeamsCount))
            .ForMember(dest => dest.IsChildWorkTeam, opt => opt.MapFrom(src => src.IsChildWorkTeam))
            .ForMember(dest => dest.IsInActivePhase, opt => opt.MapFrom(src => src.IsInActivePhase))
            .ForMember(dest => dest.IsCompleted, opt => opt.MapFrom(src => src.IsCompleted))
            .ForMember(dest => dest.IsActive, opt => opt.MapFrom(src => src.IsActive))
            .ForMember(dest => dest.CreateDate, opt => opt.MapFrom(src => 
                TypeConversionExtensions.ToDateTime(src.CreateDate)))
            .ForMember(dest => dest.ModifyDate, opt => opt.MapFrom(src => 
                src.ModifyDate > 0 ? TypeConversionExtensions.ToNullableDateTime(src.ModifyDate) : null));
    }
}
