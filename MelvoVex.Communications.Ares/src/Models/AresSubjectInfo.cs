namespace MelvoVex.Communications.Ares.Models;

/// <summary>
/// Profile of a legal entity from the ARES (Administrativní registr ekonomických subjektů) register.
/// Combines data from both VR (commercial register) and RŽP (trade register) XML responses.
/// </summary>
public record AresSubjectInfo
{
    /// <summary>IČO – 8-digit company identification number.</summary>
    public string Ico { get; init; } = "";

    /// <summary>DIČ – VAT identification number, e.g. "CZ12345678". Empty if subject is not a VAT payer.</summary>
    public string Dic { get; init; } = "";

    /// <summary>Company name (obchodní firma).</summary>
    public string Nazev { get; init; } = "";

    /// <summary>Legal form code from the ARES číselník (e.g. "112" = s.r.o., "121" = a.s.).</summary>
    public string PravniForma { get; init; } = "";

    /// <summary>Full legal form name (e.g. "Společnost s ručením omezeným").</summary>
    public string PravniFormaNazev { get; init; } = "";

    /// <summary>Street name.</summary>
    public string Ulice { get; init; } = "";

    /// <summary>House (popisné) number.</summary>
    public string CisloPopisne { get; init; } = "";

    /// <summary>Orientation (orientační) number.</summary>
    public string CisloOrientacni { get; init; } = "";

    /// <summary>Municipality / town (obec).</summary>
    public string Obec { get; init; } = "";

    /// <summary>Postal code (PSČ), 5 digits without spaces (e.g. "10000").</summary>
    public string Psc { get; init; } = "";

    /// <summary>Formatted single-line address text.</summary>
    public string TextovaAdresa { get; init; } = "";

    /// <summary>Date the entity was entered into the register (IČ od).</summary>
    public DateOnly? DatumVzniku { get; init; }

    /// <summary>Date the entity was removed from the register, if applicable.</summary>
    public DateOnly? DatumZaniku { get; init; }

    /// <summary>Data boxes (ID datových schránek) associated with this subject.</summary>
    public IReadOnlyList<SdsDataBoxInfo> DataBoxes { get; init; } = [];
}
