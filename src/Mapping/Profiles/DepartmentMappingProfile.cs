/*
 * Registers one AutoMapper map from the gRPC DepartmentDto to the client's DepartmentInfo and
 * names each member it sets. Optional text fields pass through string.IsNullOrEmpty, so both null
 * and "" arrive as null. Required fields such as Code and Name are copied as they are. CreateDate
 * goes through the ToDateTime extension.
 */
using AuthClient.Extensions;
using AuthClient.Models.Department;
using AuthServer.Contracts;
using AutoMapper;

namespace AuthClient.Mapping.Profiles;

/// <summary>
/// Профиль маппинга отделов (gRPC DTO -> модель клиента)
/// </summary>
public class DepartmentMappingProfile : Profile
{
    /// <summary>
    /// Empty optional text fields become null; an empty parent id (a root department) becomes null.
    /// CreateDate arrives as unix seconds.
    /// </summary>
    public DepartmentMappingProfile()
    {
        // For example, a root department sent with ParentDepartmentId "" and Email "" gets null in
        // both, while an OrganizationId of "" is copied as "" because that member has no such
        // check. DisplayOrder, IsPublic and IsActive are copied unchanged.
        CreateMap<DepartmentDto, DepartmentInfo>()
            .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
            .ForMember(dest => dest.OrganizationId, opt => opt.MapFrom(src => src.OrganizationId))
            .ForMember(dest => dest.Code, opt => opt.MapFrom(src => src.Code))
            .ForMember(dest => dest.Name, opt => opt.MapFrom(src => src.Name))
            .ForMember(dest => dest.Description, opt => opt.MapFrom(src =>
                string.IsNullOrEmpty(src.Description) ? null : src.Description))
            .ForMember(dest => dest.ParentDepartmentId, opt => opt.MapFrom(src =>
                string.IsNullOrEmpty(src.ParentDepartmentId) ? null : src.ParentDepartmentId))
            .ForMember(dest => dest.DisplayOrder, opt => opt.MapFrom(src => src.DisplayOrder))
            .ForMember(dest => dest.CounterpartyId, opt => opt.MapFrom(src =>
                string.IsNullOrEmpty(src.CounterpartyId) ? null : src.CounterpartyId))
            .ForMember(dest => dest.IsPublic, opt => opt.MapFrom(src => src.IsPublic))
            .ForMember(dest => dest.ExternalCode, opt => opt.MapFrom(src =>
                string.IsNullOrEmpty(src.ExternalCode) ? null : src.ExternalCode))
            .ForMember(dest => dest.Email, opt => opt.MapFrom(src =>
                string.IsNullOrEmpty(src.Email) ? null : src.Email))
            .ForMember(dest => dest.Phone, opt => opt.MapFrom(src =>
                string.IsNullOrEmpty(src.Phone) ? null : src.Phone))
            .ForMember(dest => dest.Address, opt => opt.MapFrom(src =>
                string.IsNullOrEmpty(src.Address) ? null : src.Address))
            .ForMember(dest => dest.IsActive, opt => opt.MapFrom(src => src.IsActive))
            .ForMember(dest => dest.CreateDate, opt => opt.MapFrom(src => src.CreateDate.ToDateTime()));
    }
}
