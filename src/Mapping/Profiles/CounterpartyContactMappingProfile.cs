using AutoMapper;
using AuthClient.Models.Counterparty;
using AuthServer.Contracts;

namespace AuthClient.Mapping.Profiles;

/// <summary>
/// Профиль маппинга CounterpartyContactDto (gRPC) в CounterpartyContact (модель клиента)
/// </summary>
public class CounterpartyContactMappingProfile : CommonMappingProfile
{
    /// <summary>
    /// Members with the same name map directly. Optional text fields that come back empty become
    /// null, and a last-contact date of 0 becomes null.
    /// </summary>
    public CounterpartyContactMappingProfile()
    {
        var map = CreateMap<CounterpartyContactDto, CounterpartyContact>();
        MapEmptyStringToNull(map, dest => dest.DepartmentId, src => src.DepartmentId);
        MapEmptyStringToNull(map, dest => dest.EmployeeContactId, src => src.EmployeeContactId);
        MapEmptyStringToNull(map, dest => dest.PersonId, src => src.PersonId);
        MapEmptyStringToNull(map, dest => dest.Title, src => src.Title);
        MapEmptyStringToNull(map, dest => dest.Address, src => src.Address);
        MapEmptyStringToNull(map, dest => dest.Responsibility, src => src.Responsibility);
        MapEmptyStringToNull(map, dest => dest.Languages, src => src.Languages);
        MapEmptyStringToNull(map, dest => dest.TimeZone, src => src.TimeZone);
        MapEmptyStringToNull(map, dest => dest.AdditionalInfo, src => src.AdditionalInfo);
        MapEmptyStringToNull(map, dest => dest.Notes, src => src.Notes);
        MapEmptyStringToNull(map, dest => dest.OutdatedReason, src => src.OutdatedReason);
        MapEmptyStringToNull(map, dest => dest.MarkedByOrganizationId, src => src.MarkedByOrganizationId);
        MapNullableUnixTimestamp(map, dest => dest.LastContactDate, src => src.LastContactDate);
    }
}
