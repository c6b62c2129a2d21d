namespace MelvoVex.Communications.Ares.Models;

/// <summary>
/// Information about a single Czech government data box (datová schránka).
/// </summary>
public record SdsDataBoxInfo
{
    /// <summary>Data box identifier (7 alphanumeric characters, e.g. "ab9fyba").</summary>
    public string DbId { get; init; } = "";

    /// <summary>Display name of the data box owner.</summary>
    public string DbName { get; init; } = "";

    /// <summary>Type of data box: PO = právnická osoba, FO = fyzická osoba, OVM = orgán veřejné moci, PFO = podnikající FO.</summary>
    public string DbType { get; init; } = "";

    /// <summary>IČO of the data box owner (if applicable).</summary>
    public string Ico { get; init; } = "";

    /// <summary>IdOVM identifier for government data boxes (OVM) only.</summary>
    public string IdOvm { get; init; } = "";

    /// <summary>Whether commercial data messages (PDZ) can be delivered to this data box.</summary>
    public bool Pdz { get; init; }

    /// <summary>Physical address of the data box owner.</summary>
    public string Address { get; init; } = "";
}
