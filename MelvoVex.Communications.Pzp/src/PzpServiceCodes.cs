namespace MelvoVex.Communications.Pzp;

/// <summary>
/// Dokumentované kódy datových služeb Portálu ZP pro elektronické podání.
/// </summary>
public static class PzpServiceCodes
{
    public const string Hoz = "HOZ";
    public const string Pppz = "PPPZ";

    /// <summary>
    /// XML verze podání (§ 34 zákona o VZZ) — úvodní stránka v DR24-25_Portal_ZP_Popis_Komunikace_PZDj.pdf.
    /// Část pojišťoven (VoZP, ZPS, zaměstnanecké PZP) tyto služby také podporuje.
    /// </summary>
    public const string HozV2 = "HOZ.v2";
    public const string PppzV2 = "PPPZ.v2";

    /// <summary>
    /// Only these four may be sent as data; certificate registration uses "NOVY_CERT" outside this
    /// list.
    /// </summary>
    public static readonly IReadOnlyList<string> DataSubmission =
    [
        Hoz,
        Pppz,
        HozV2,
        PppzV2
    ];

    /// <summary>
    /// Comparison ignores case, so "hoz.v2" is accepted; a null service gives false here.
    /// </summary>
    public static bool IsAllowedDataService(string sluzba) =>
        DataSubmission.Contains(sluzba, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// These predicates call Equals on the argument, so a null service throws instead of returning
    /// false.
    /// </summary>
    public static bool IsXmlV2(string sluzba) =>
        sluzba.Equals(HozV2, StringComparison.OrdinalIgnoreCase) ||
        sluzba.Equals(PppzV2, StringComparison.OrdinalIgnoreCase);

    public static bool IsLegacyDataService(string sluzba) =>
        sluzba.Equals(Hoz, StringComparison.OrdinalIgnoreCase) ||
        sluzba.Equals(Pppz, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A family groups the original and the XML version of the same agenda, for example "HOZ" and
    /// "HOZ.v2".
    /// </summary>
    public static bool IsHozFamily(string sluzba) =>
        sluzba.Equals(Hoz, StringComparison.OrdinalIgnoreCase) ||
        sluzba.Equals(HozV2, StringComparison.OrdinalIgnoreCase);

    public static bool IsPppzFamily(string sluzba) =>
        sluzba.Equals(Pppz, StringComparison.OrdinalIgnoreCase) ||
        sluzba.Equals(PppzV2, StringComparison.OrdinalIgnoreCase);

    /// <summary>true když sluzba a obsah věcně patří pod stejnou agendu (HOZ / PPPZ), i když klient sluzbu zadal špatně.</summary>
    public static bool SameAgenda(string a, string b) =>
        (IsHozFamily(a) && IsHozFamily(b)) ||
        (IsPppzFamily(a) && IsPppzFamily(b));

    /// <summary>
    /// Interní verze SDK (Dok.Syvafen.PortalZP.PzpKomunikace.pdf): 3.2.0.10
    /// </summary>
    public const string SdkVersion = "3.2.0.10";
}
