/*
 * Checks the VAT endpoints of the shared fixture server, whose outside lookups are answered by the
 * stub services. Covered are the Czech register check, the VIES check and its availability status,
 * and the mixed batch check that routes Czech and other EU numbers. Each test asserts on fields of
 * the returned JSON, including error fields for empty input.
 */
namespace FComm.Tests;

[Collection("server")]
public class VatTests(ServerFixture fixture)
{
    [Fact]
    public async Task Cz_check_answers_each_dic_from_the_register()
    {
        // Numbers given without a prefix come back under a CZ-prefixed key, which is how the
        // results are looked up below.
        var result = await fixture.Api.PostJson("/vat/cz/check", new { dics = new[] { "CZ26185610", "45274649", "12345678", "CZ1234&5678" } });
        // ToDictionary throws on a repeated key, so this also requires each number to be answered
        // once.
        var byDic = result.EnumerateArray().ToDictionary(p => p.GetProperty("dic").GetString()!);

        var reliable = byDic["CZ26185610"];
        Assert.True(reliable.GetProperty("isReliable").GetBoolean());
        // Accounts are expected in publication order. The second one is in IBAN form.
        var accounts = reliable.GetProperty("bankAccounts").EnumerateArray().ToList();
        Assert.Equal("19-2000145399/0800", accounts[0].GetProperty("formatted").GetString());
        Assert.Equal("2013-04-01", accounts[0].GetProperty("datePublished").GetString());
        Assert.Equal("2020-03-25", accounts[1].GetProperty("datePublished").GetString());
        Assert.True(accounts[1].GetProperty("isIban").GetBoolean());

        Assert.False(byDic["CZ45274649"].GetProperty("isReliable").GetBoolean());
        Assert.False(byDic["CZ12345678"].GetProperty("isVatPayer").GetBoolean());
        // A stray XML character is sent as text, so the rest of the batch is still answered.
        Assert.False(byDic["CZ1234&5678"].GetProperty("isVatPayer").GetBoolean());

        // An empty list is expected to give a non-empty error field rather than an empty result.
        var empty = await fixture.Api.PostJson("/vat/cz/check", new { dics = Array.Empty<string>() });
        Assert.False(string.IsNullOrEmpty(empty.GetProperty("error").GetString()));
    }

    [Fact]
    public async Task Vies_check_and_status()
    {
        var valid = await fixture.Api.PostJson("/vat/vies/check", new { countryCode = "DE", vatNumber = "811569869" });
        Assert.True(valid.GetProperty("isValid").GetBoolean());
        Assert.Equal("Muster GmbH", valid.GetProperty("name").GetString());
        // An unknown number is reported invalid, while verificationSuccessful shows the lookup
        // itself completed.
        var unknown = await fixture.Api.PostJson("/vat/vies/check", new { countryCode = "DE", vatNumber = "000000000" });
        Assert.False(unknown.GetProperty("isValid").GetBoolean());
        Assert.True(unknown.GetProperty("verificationSuccessful").GetBoolean());

        // An empty VAT number must yield an error field.
        var missing = await fixture.Api.PostJson("/vat/vies/check", new { countryCode = "DE", vatNumber = "" });
        Assert.False(string.IsNullOrEmpty(missing.GetProperty("error").GetString()));

        var status = await fixture.Api.GetJson("/vat/vies/status");
        Assert.True(status.GetProperty("vowAvailable").GetBoolean());
        Assert.True(status.GetProperty("countryAvailability").GetProperty("DE").GetBoolean());
        // Availability is reported per country code: DE available, MT not.
        Assert.False(status.GetProperty("countryAvailability").GetProperty("MT").GetBoolean());
    }

    [Fact]
    public async Task Batch_check_mixes_cz_and_eu_numbers()
    {
        // The third entry is the first with a trailing space, so two results mean input is trimmed
        // and duplicates are merged.
        var result = await fixture.Api.PostJson("/vat/check", new { vatNumbers = new[] { "CZ26185610", "SK2020317068", "CZ26185610 " } });
        var items = result.EnumerateArray().ToList();
        Assert.Equal(2, items.Count);
        // Single throws unless exactly one result is Czech, and likewise exactly one is not.
        var cz = items.Single(i => i.GetProperty("isCzech").GetBoolean());
        Assert.True(cz.GetProperty("isReliable").GetBoolean());
        var sk = items.Single(i => !i.GetProperty("isCzech").GetBoolean());
        Assert.Equal("Vzor s.r.o.", sk.GetProperty("viesInfo").GetProperty("name").GetString());
    }
}
