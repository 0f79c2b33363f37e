using AutoMapper;
using AuthClient.Extensions;
using AuthClient.Models.Counterparty;
using AuthServer.Contracts;
using System.Text.Json;

namespace AuthClient.Mapping.Profiles;

/// <summary>
/// Профиль маппинга между CounterpartyDto (gRPC) и CounterpartyInfo (клиентская модель)
/// </summary>
public class CounterpartyMappingProfile : Profile
{
    /// <summary>
    /// Конструктор профиля маппинга
    /// </summary>
    public CounterpartyMappingProfile()
    {
        // Маппинг CounterpartyDto в CounterpartyInfo
        CreateMap<CounterpartyDto, CounterpartyInfo>()
            .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
            .ForMember(dest => dest.LegalName, opt => opt.MapFrom(src =>
                // Гарантируем, что значение не null
                string.IsNullOrEmpty(src.Name) ? string.Empty : src.Name))
            .ForMember(dest => dest.TradingName, opt => opt.MapFrom(src =>
                // Гарантируем, что значение не null
                string.IsNullOrEmpty(src.ShortName) ? string.Empty : src.ShortName))
            .ForMember(dest => dest.Type, opt => opt.MapFrom(src =>
                src.CounterpartyType.ToClientEnum()))
            .ForMember(dest => dest.TaxId, opt => opt.MapFrom(src =>
                string.IsNullOrEmpty(src.TaxId) ? null : src.TaxId))
            .ForMember(dest => dest.RegistrationNumber, opt => opt.MapFrom(src =>
                string.IsNullOrEmpty(src.RegistrationNumber) ? null : src.RegistrationNumber))
            .ForMember(dest => dest.LegalAddress, opt => opt.MapFrom(src =>
                // Гарантируем, что значение не null
                string.IsNullOrEmpty(src.LegalAddress) ? string.Empty : src.LegalAddress))
            .ForMember(dest => dest.Website, opt => opt.MapFrom(src =>
                // Гарантируем, что значение не null
                string.IsNullOrEmpty(src.Website) ? string.Empty : src.Website))
            .ForMember(dest => dest.IsActive, opt => opt.MapFrom(src => src.IsActive))
            .ForMember(dest => dest.CreateDate, opt => opt.MapFrom(src => src.CreateDate.ToDateTime()))
            .ForMember(dest => dest.ModifyDate, opt => opt.MapFrom(src => src.ModifyDate.ToNullableDateTime()))
            
            // Поля со значениями по умолчанию или заполняемые вручную
            .ForMember(dest => dest.City, opt => opt.Ignore())
            .ForMember(dest => dest.Region, opt => opt.Ignore())
            .ForMember(dest => dest.PostalCode, opt => opt.Ignore())
            .ForMember(dest => dest.CountryCode, opt => opt.Ignore())
            .ForMember(dest => dest.Jurisdiction, opt => opt.Ignore())
            .ForMember(dest => dest.JurisdictionSpecificData, opt => opt.Ignore())
            .ForMember(dest => dest.VatNumber, opt => opt.Ignore())
            .ForMember(dest => dest.Contacts, opt => opt.Ignore())
            // City, Region, PostalCode, CountryCode, Jurisdiction and JurisdictionSpecificData come back
            // from the JSON that create and update send in additional_info.
            .AfterMap((src, dest) => ReadAdditionalInfo(src.AdditionalInfo, dest));
            
        // Маппинг JurisdictionDataDto в JurisdictionData
        CreateMap<JurisdictionDataDto, JurisdictionData>()
            .ForMember(dest => dest.Jurisdiction, opt => opt.MapFrom(src => src.Jurisdiction))
            .ForMember(dest => dest.TaxId, opt => opt.MapFrom(src => 
                string.IsNullOrEmpty(src.TaxId) ? null : src.TaxId))
            .ForMember(dest => dest.RegistrationNumber, opt => opt.MapFrom(src => 
                string.IsNullOrEmpty(src.RegistrationNumber) ? null : src.RegistrationNumber))
            .ForMember(dest => dest.VatNumber, opt => opt.MapFrom(src => 
                string.IsNullOrEmpty(src.VatNumber) ? null : src.VatNumber))
            .ForMember(dest => dest.LegalForm, opt => opt.MapFrom(src => 
                string.IsNullOrEmpty(src.LegalForm) ? null : src.LegalForm))
            .ForMember(dest => dest.RegulatoryAuthority, opt => opt.MapFrom(src => 
                string.IsNullOrEmpty(src.RegulatoryAuthority) ? null : src.RegulatoryAuthority))
            .ForMember(dest => dest.LicenseNumber, opt => opt.MapFrom(src => 
                string.IsNullOrEmpty(src.LicenseNumber) ? null : src.LicenseNumber))
            .ForMember(dest => dest.RegistrationDate, opt => opt.MapFrom(src => src.RegistrationDate.ToNullableDateTime()))
            .ForMember(dest => dest.AdditionalData, opt => opt.MapFrom(src => 
                string.IsNullOrEmpty(src.AdditionalData) ? null : src.AdditionalData));
    }

    /// <summary>
    /// Reads the address and jurisdiction fields from the additional_info JSON
    /// ({"City","Region","PostalCode","CountryCode","Jurisdiction","SpecificData"}). Text that is
    /// empty or not such JSON leaves the defaults.
    /// </summary>
    private static void ReadAdditionalInfo(string additionalInfo, CounterpartyInfo dest)
    {
        if (string.IsNullOrEmpty(additionalInfo))
        {
            return;
        }

        try
        {
            using var document = JsonDocument.Parse(additionalInfo);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            string? Read(string name) =>
                root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

            dest.City = Read("City") ?? string.Empty;
            dest.Region = Read("Region") ?? string.Empty;
            dest.PostalCode = Read("PostalCode") ?? string.Empty;
            dest.CountryCode = Read("CountryCode") ?? string.Empty;
            dest.Jurisdiction = Read("Jurisdiction") ?? string.Empty;
            dest.JurisdictionSpecificData = Read("SpecificData");
        }
        catch (JsonException)
        {
        }
    }
}
