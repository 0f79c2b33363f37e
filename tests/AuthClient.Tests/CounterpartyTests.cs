/*
 * Exercises ICounterpartyService end to end through a provider from the shared StandInServer
 * fixture. The first test takes one counterparty through create, read, two updates, deactivate and
 * activate, and a write and read of jurisdiction data. It then deletes the counterparty and checks
 * that every later call on that id fails. The second test stores three counterparties under a
 * jurisdiction made for that run, then checks listing, paging, the country and active filters,
 * case-insensitive search and the by-jurisdiction query against them.
 */
using AuthClient.Models.Counterparty;
using AuthClient.Services.Interfaces;

namespace AuthClient.Tests;

public class CounterpartyTests : IClassFixture<StandInServer>
{
    private readonly StandInServer _server;

    public CounterpartyTests(StandInServer server) => _server = server;

    [Fact]
    public async Task Create_get_update_activate_jurisdiction_data_delete()
    {
        using var provider = _server.CreateClient();
        var service = StandInServer.Get<ICounterpartyService>(provider);

        var created = await service.CreateCounterpartyAsync("Alpha LLC", "Alpha", "Lenina 1", "Moscow", "MOW", "101000", "RU", "alpha.example",
            "RU", CounterpartyType.Supplier, "{\"okpo\":\"1\"}");
        // created.Message becomes the assertion's user message, so a failed create shows the
        // server's reason.
        Assert.True(created.Success, created.Message);
        var id = created.Counterparty!.Id;
        var got = (await service.GetCounterpartyAsync(id)).Counterparty!;
        Assert.Equal(("Alpha LLC", "Moscow", "RU", "RU", CounterpartyType.Supplier, "{\"okpo\":\"1\"}"),
            (got.LegalName, got.City, got.CountryCode, got.Jurisdiction, got.Type, got.JurisdictionSpecificData));

        // The update sends the address JSON and the type; a null type keeps the stored one.
        var updated = (await service.UpdateCounterpartyAsync(id, "Alpha JSC", "Alpha", "Bauman 2", "Kazan", "TA", "420000", "RU", null, "RU",
            CounterpartyType.Partner)).Counterparty!;
        Assert.Equal(("Alpha JSC", "Kazan", CounterpartyType.Partner), (updated.LegalName, updated.City, updated.Type));
        // Here the type argument is left out entirely, and the read after it confirms that Partner
        // from the previous update survived and that the updates set a ModifyDate.
        await service.UpdateCounterpartyAsync(id, "Alpha JSC", null, null, "Kazan", null, null, "RU", null, "RU");
        got = (await service.GetCounterpartyAsync(id)).Counterparty!;
        Assert.Equal((CounterpartyType.Partner, "Kazan"), (got.Type, got.City));
        Assert.NotNull(got.ModifyDate);

        Assert.True((await service.DeactivateCounterpartyAsync(id)).Success);
        Assert.False((await service.GetCounterpartyAsync(id)).Counterparty!.IsActive);
        Assert.True((await service.ActivateCounterpartyAsync(id)).Success);
        Assert.True((await service.GetCounterpartyAsync(id)).Counterparty!.IsActive);

        // Jurisdiction data is written in its own call; the read after it shows the tax id and
        // registration number on the counterparty record as well.
        var written = await service.UpdateCounterpartyJurisdictionDataAsync(id, "7701000001", "1027700000001", "VAT-1", "JSC", "FNS", "LIC-1",
            new DateTime(2020, 1, 2, 0, 0, 0, DateTimeKind.Utc));
        Assert.True(written.Success, written.Message);
        var data = (await service.GetCounterpartyJurisdictionDataAsync(id)).Data!;
        // The date is written as UTC and compared with a DateTime of unspecified kind; DateTime
        // equality compares ticks only, so the two kinds still match.
        Assert.Equal(("RU", "7701000001", "VAT-1", "LIC-1", new DateTime(2020, 1, 2)), (data.Jurisdiction, data.TaxId, data.VatNumber, data.LicenseNumber, data.RegistrationDate));
        got = (await service.GetCounterpartyAsync(id)).Counterparty!;
        Assert.Equal(("7701000001", "1027700000001"), (got.TaxId, got.RegistrationNumber));

        Assert.True((await service.DeleteCounterpartyAsync(id)).Success);
        Assert.False((await service.GetCounterpartyAsync(id)).Success);
        // After the delete, an update, a jurisdiction-data read and a second delete all fail, so
        // none of them finds or recreates the record.
        Assert.False((await service.UpdateCounterpartyAsync(id, "x", null, null, null, null, null, null, null, "RU")).Success);
        Assert.False((await service.GetCounterpartyJurisdictionDataAsync(id)).Success);
        Assert.False((await service.DeleteCounterpartyAsync(id)).Success);
    }

    [Fact]
    public async Task List_search_and_by_jurisdiction_filter_the_stored_counterparties()
    {
        using var provider = _server.CreateClient();
        var service = StandInServer.Get<ICounterpartyService>(provider);
        // A jurisdiction of this test alone keeps other tests' counterparties out of the results.
        var jurisdiction = $"J{Guid.NewGuid():N}";
        // Only legal name, country and the run's jurisdiction are set, and every other field is
        // null.
        async Task<string> Create(string name, string country) =>
            (await service.CreateCounterpartyAsync(name, null, null, null, null, null, country, null, jurisdiction)).Counterparty!.Id;
        await Create("Alpha Trade", "RU");
        await Create("Beta Trade", "KZ");
        var gamma = await Create("Gamma Trade", "RU");
        // The deactivated counterparty is left out of the default listing, which shows active ones
        // only, but is included once activeOnly is false.
        await service.DeactivateCounterpartyAsync(gamma);

        var active = await service.ListCounterpartiesAsync(jurisdiction: jurisdiction);
        // Order() sorts the names, so the check does not depend on the order the server lists them
        // in.
        Assert.Equal(new[] { "Alpha Trade", "Beta Trade" }, active.Counterparties.Select(c => c.LegalName).Order());
        var russian = await service.ListCounterpartiesAsync(activeOnly: false, jurisdiction: jurisdiction, countryCode: "RU");
        Assert.Equal(new[] { "Alpha Trade", "Gamma Trade" }, russian.Counterparties.Select(c => c.LegalName).Order());
        // There are two active counterparties and each page holds one, so page 2 has one row while
        // TotalCount stays 2.
        var secondPage = await service.ListCounterpartiesAsync(page: 2, pageSize: 1, jurisdiction: jurisdiction);
        Assert.Equal((2, 1), (secondPage.TotalCount, secondPage.Counterparties.Count));

        // Search ignores case: lowercase "beta" finds one record, and uppercase "TRADE" finds the
        // two active ones and skips the inactive third.
        Assert.Equal("Beta Trade", Assert.Single((await service.SearchCounterpartiesAsync("beta", jurisdiction: jurisdiction)).Counterparties).LegalName);
        Assert.Equal(2, (await service.SearchCounterpartiesAsync("TRADE", jurisdiction: jurisdiction)).TotalCount);
        // Three counterparties match when inactive ones are included, and two when they are not.
        Assert.Equal(3, (await service.GetCounterpartiesByJurisdictionAsync(jurisdiction, activeOnly: false)).TotalCount);
        Assert.Equal(2, (await service.GetCounterpartiesByJurisdictionAsync(jurisdiction)).TotalCount);
    }
}
