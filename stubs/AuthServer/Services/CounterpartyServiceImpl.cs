// Stand-in for the authorization server: CounterpartyService, in memory.
using System.Text.Json;
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class CounterpartyServiceImpl : CounterpartyService.CounterpartyServiceBase
{
    private readonly Store _store;

    public CounterpartyServiceImpl(Store store)
    {
        _store = store;
    }

    public override Task<CounterpartyResponse> CreateCounterparty(CreateCounterpartyRequest request, ServerCallContext context)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return Task.FromResult(new CounterpartyResponse { Success = false, Message = "Name is required" });
        }

        var counterparty = new CounterpartyDto
        {
            Id = Store.NewId(),
            Name = request.Name,
            ShortName = request.ShortName,
            CounterpartyType = request.CounterpartyType,
            LegalAddress = request.LegalAddress,
            PostalAddress = request.PostalAddress,
            PhysicalAddress = request.PhysicalAddress,
            Phone = request.Phone,
            Email = request.Email,
            Website = request.Website,
            BankDetails = request.BankDetails,
            AdditionalInfo = request.AdditionalInfo,
            IsActive = true,
            CreateDate = Store.Now()
        };
        _store.Counterparties[counterparty.Id] = counterparty;
        return Task.FromResult(new CounterpartyResponse { Success = true, Message = "Counterparty created", Counterparty = counterparty });
    }

    public override Task<CounterpartyResponse> GetCounterparty(GetCounterpartyRequest request, ServerCallContext context)
    {
        return Task.FromResult(_store.Counterparties.TryGetValue(request.CounterpartyId, out var counterparty)
            ? new CounterpartyResponse { Success = true, Message = "Counterparty found", Counterparty = counterparty }
            : new CounterpartyResponse { Success = false, Message = NotFound(request.CounterpartyId) });
    }

    public override Task<CounterpartyResponse> UpdateCounterparty(UpdateCounterpartyRequest request, ServerCallContext context)
    {
        if (!_store.Counterparties.TryGetValue(request.CounterpartyId, out var counterparty))
        {
            return Task.FromResult(new CounterpartyResponse { Success = false, Message = NotFound(request.CounterpartyId) });
        }

        counterparty.Name = request.Name;
        counterparty.ShortName = request.ShortName;
        counterparty.LegalAddress = request.LegalAddress;
        counterparty.PostalAddress = request.PostalAddress;
        counterparty.PhysicalAddress = request.PhysicalAddress;
        counterparty.Phone = request.Phone;
        counterparty.Email = request.Email;
        counterparty.Website = request.Website;
        counterparty.BankDetails = request.BankDetails;
        counterparty.ReliabilityRating = request.ReliabilityRating;
        counterparty.CounterpartyType = request.CounterpartyType;
        counterparty.AdditionalInfo = request.AdditionalInfo;
        counterparty.ModifyDate = Store.Now();
        return Task.FromResult(new CounterpartyResponse { Success = true, Message = "Counterparty updated", Counterparty = counterparty });
    }

    public override Task<CounterpartyOperationResponse> ActivateCounterparty(ActivateCounterpartyRequest request, ServerCallContext context) =>
        Task.FromResult(SetActive(request.CounterpartyId, true));

    public override Task<CounterpartyOperationResponse> DeactivateCounterparty(DeactivateCounterpartyRequest request, ServerCallContext context) =>
        Task.FromResult(SetActive(request.CounterpartyId, false));

    public override Task<CounterpartyOperationResponse> DeleteCounterparty(DeleteCounterpartyRequest request, ServerCallContext context)
    {
        if (!_store.Counterparties.TryRemove(request.CounterpartyId, out _))
        {
            return Task.FromResult(new CounterpartyOperationResponse { Success = false, Message = NotFound(request.CounterpartyId) });
        }

        _store.CounterpartyJurisdictionData.TryRemove(request.CounterpartyId, out _);
        return Task.FromResult(new CounterpartyOperationResponse { Success = true, Message = "Counterparty deleted" });
    }

    public override Task<CounterpartiesListResponse> ListCounterparties(ListCounterpartiesRequest request, ServerCallContext context)
    {
        var matches = _store.Counterparties.Values.Where(c =>
            (!request.ActiveOnly || c.IsActive)
            && Matches(JsonField(c.AdditionalInfo, "Jurisdiction"), request.Jurisdiction)
            && Matches(JsonField(c.AdditionalInfo, "CountryCode"), request.CountryCode));
        return Task.FromResult(Page(matches, request.Page, request.PageSize));
    }

    public override Task<CounterpartiesListResponse> SearchCounterparties(SearchCounterpartiesRequest request, ServerCallContext context)
    {
        var matches = _store.Counterparties.Values.Where(c =>
            (!request.ActiveOnly || c.IsActive)
            && Matches(JsonField(c.AdditionalInfo, "Jurisdiction"), request.Jurisdiction)
            && (Contains(c.Name, request.SearchTerm) || Contains(c.ShortName, request.SearchTerm) || Contains(c.TaxId, request.SearchTerm)));
        return Task.FromResult(Page(matches, request.Page, request.PageSize));
    }

    public override Task<CounterpartiesListResponse> GetCounterpartiesByJurisdiction(GetCounterpartiesByJurisdictionRequest request, ServerCallContext context)
    {
        var matches = _store.Counterparties.Values.Where(c =>
            (!request.ActiveOnly || c.IsActive)
            && string.Equals(JsonField(c.AdditionalInfo, "Jurisdiction"), request.Jurisdiction, StringComparison.OrdinalIgnoreCase));
        return Task.FromResult(Page(matches, request.Page, request.PageSize));
    }

    public override Task<JurisdictionDataResponse> GetCounterpartyJurisdictionData(GetCounterpartyJurisdictionDataRequest request, ServerCallContext context)
    {
        if (!_store.Counterparties.TryGetValue(request.CounterpartyId, out var counterparty))
        {
            return Task.FromResult(new JurisdictionDataResponse { Success = false, Message = NotFound(request.CounterpartyId) });
        }

        return Task.FromResult(new JurisdictionDataResponse { Success = true, Message = "Jurisdiction data found", Data = DataOf(counterparty) });
    }

    public override Task<JurisdictionDataResponse> UpdateCounterpartyJurisdictionData(UpdateCounterpartyJurisdictionDataRequest request, ServerCallContext context)
    {
        if (!_store.Counterparties.TryGetValue(request.CounterpartyId, out var counterparty))
        {
            return Task.FromResult(new JurisdictionDataResponse { Success = false, Message = NotFound(request.CounterpartyId) });
        }

        _store.CounterpartyJurisdictionData[counterparty.Id] = new JurisdictionDataDto
        {
            TaxId = request.TaxId,
            RegistrationNumber = request.RegistrationNumber,
            VatNumber = request.VatNumber,
            LegalForm = request.LegalForm,
            RegulatoryAuthority = request.RegulatoryAuthority,
            LicenseNumber = request.LicenseNumber,
            RegistrationDate = request.RegistrationDate,
            AdditionalData = request.AdditionalData
        };
        // The counterparty itself shows the tax id and registration number.
        counterparty.TaxId = request.TaxId;
        counterparty.RegistrationNumber = request.RegistrationNumber;
        counterparty.ModifyDate = Store.Now();
        return Task.FromResult(new JurisdictionDataResponse { Success = true, Message = "Jurisdiction data updated", Data = DataOf(counterparty) });
    }

    private CounterpartyOperationResponse SetActive(string counterpartyId, bool active)
    {
        if (!_store.Counterparties.TryGetValue(counterpartyId, out var counterparty))
        {
            return new CounterpartyOperationResponse { Success = false, Message = NotFound(counterpartyId) };
        }

        counterparty.IsActive = active;
        counterparty.ModifyDate = Store.Now();
        return new CounterpartyOperationResponse { Success = true, Message = active ? "Counterparty activated" : "Counterparty deactivated" };
    }

    /// <summary>
    /// The stored registration data (empty until first written) with the jurisdiction taken from
    /// the counterparty's additional_info JSON.
    /// </summary>
    private JurisdictionDataDto DataOf(CounterpartyDto counterparty)
    {
        var data = _store.CounterpartyJurisdictionData.TryGetValue(counterparty.Id, out var stored)
            ? stored.Clone()
            : new JurisdictionDataDto();
        data.Jurisdiction = JsonField(counterparty.AdditionalInfo, "Jurisdiction");
        return data;
    }

    private static CounterpartiesListResponse Page(IEnumerable<CounterpartyDto> matches, int page, int pageSize)
    {
        var all = matches.OrderBy(c => c.CreateDate).ThenBy(c => c.Name).ToList();
        var response = new CounterpartiesListResponse { TotalCount = all.Count };
        response.Counterparties.AddRange(Store.Page(all, page, pageSize));
        return response;
    }

    private static bool Matches(string value, string filter) =>
        string.IsNullOrEmpty(filter) || string.Equals(value, filter, StringComparison.OrdinalIgnoreCase);

    private static bool Contains(string value, string term) =>
        value.Contains(term, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A string property of the {"City","Region","PostalCode","CountryCode","Jurisdiction","SpecificData"}
    /// JSON that create and update send in additional_info; "" when absent or not such JSON.
    /// </summary>
    private static string JsonField(string json, string name)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? ""
                : "";
        }
        catch (JsonException)
        {
            return "";
        }
    }

    private static string NotFound(string counterpartyId) => $"Counterparty '{counterpartyId}' not found";
}
