/*
 * Checks the server's company lookup and data box search over its HTTP API, using the JSON fields
 * returned and the error or errorCode for bad input. The fixture comes from the "server"
 * collection, so xUnit runs these tests one at a time with the rest of that collection.
 */
namespace FComm.Tests;

[Collection("server")]
public class AresTests(ServerFixture fixture)
{
    [Fact]
    public async Task Subject_merges_vr_and_rzp_with_legal_form_name_and_data_boxes()
    {
        // The first IČO must give the name, DIČ, spelled-out legal form, postal code, founding
        // date and a first data box, all in one object.
        var subject = await fixture.Api.GetJson("/ares/subject/26185610");
        Assert.Equal("Vzorová firma s.r.o.", subject.GetProperty("nazev").GetString());
        Assert.Equal("CZ26185610", subject.GetProperty("dic").GetString());
        Assert.Equal("Společnost s ručením omezeným", subject.GetProperty("pravniFormaNazev").GetString());
        Assert.Equal("11000", subject.GetProperty("psc").GetString());
        Assert.Equal("2000-05-12", subject.GetProperty("datumVzniku").GetString());
        Assert.Equal("abc2def", subject.GetProperty("dataBoxes")[0].GetProperty("dbId").GetString());

        // A second IČO checks that the town and an end date (datumZaniku) also come through.
        var tradeOnly = await fixture.Api.GetJson("/ares/subject/87654321");
        Assert.Equal("Brno", tradeOnly.GetProperty("obec").GetString());
        Assert.Equal("2020-12-31", tradeOnly.GetProperty("datumZaniku").GetString());

        // Three digits fail with an error that names IČO. An eight-digit number that isn't found
        // gets the not-found text instead.
        Assert.Contains("IČO", (await fixture.Api.GetJson("/ares/subject/123")).GetProperty("error").GetString());
        Assert.Contains("nebyl v ARES nalezen", (await fixture.Api.GetJson("/ares/subject/11111111")).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Sds_databoxes_by_one_key_on_production_or_test_host()
    {
        // Each query carries one of ico, idOvm or databoxId, and only the first element of data is
        // checked.
        var byIco = await fixture.Api.GetJson("/isds/sds/databoxes?ico=26185610");
        Assert.Equal("abc2def", byIco.GetProperty("data")[0].GetProperty("dbId").GetString());
        Assert.True(byIco.GetProperty("data")[0].GetProperty("pdz").GetBoolean());

        var byOvm = (await fixture.Api.GetJson("/isds/sds/databoxes?idOvm=231401")).GetProperty("data")[0];
        Assert.Equal("OVM", byOvm.GetProperty("dbType").GetString());
        Assert.Equal("qrs5tuv", byOvm.GetProperty("dbId").GetString());
        Assert.Equal("Městský úřad Vzorov", (await fixture.Api.GetJson("/isds/sds/databoxes?databoxId=qrs5tuv")).GetProperty("data")[0].GetProperty("dbName").GetString());

        // Adding test=true for the same IČO must give a different box id.
        var test = await fixture.Api.GetJson("/isds/sds/databoxes?ico=26185610&test=true");
        Assert.Equal("tst9box", test.GetProperty("data")[0].GetProperty("dbId").GetString());

        // Both no key and two keys at once must give VALIDATION.
        Assert.Equal("VALIDATION", (await fixture.Api.GetJson("/isds/sds/databoxes")).GetProperty("errorCode").GetString());
        Assert.Equal("VALIDATION", (await fixture.Api.GetJson("/isds/sds/databoxes?ico=26185610&idOvm=231401")).GetProperty("errorCode").GetString());
    }
}
