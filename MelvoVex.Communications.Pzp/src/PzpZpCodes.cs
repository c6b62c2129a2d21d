namespace MelvoVex.Communications.Pzp;

/// <summary>
/// Kódy cílů podání. Portál ZP používá zkratky pojišťoven; VZP Point (AIS) je samostatný kanál HTTPS multipart.
/// </summary>
public static class PzpZpCodes
{
    /// <summary>VZP Point (<see href="https://point.vzp.cz/"/>).</summary>
    public const string Vzp = "VZP";

    /// <summary>
    /// Numeric alias for VZP; both route to the VZP Point gateway, not the portal SDK.
    /// </summary>
    public const string VzpNumeric = "111";

    /// <summary>
    /// Blank codes are never VZP; matching ignores case.
    /// </summary>
    public static bool IsVzpAis(string zp) =>
        !string.IsNullOrWhiteSpace(zp) &&
        (zp.Equals(Vzp, StringComparison.OrdinalIgnoreCase) ||
         zp.Equals(VzpNumeric, StringComparison.OrdinalIgnoreCase));
}
