/*
 * Decides whether a submission to a given insurer code may go out. Codes in the production set are
 * refused unless the caller explicitly opts in, and every other code passes. Both sets ignore
 * case, so "vzp" and "VZP" are treated alike.
 */
namespace MelvoVex.Communications.Pzp;

/// <summary>
/// Brání nechtěnému odeslání dat do produkčních zdravotních pojišťoven přes Portál ZP.
/// </summary>
public static class PzpProductionGuard
{
    public static readonly IReadOnlySet<string> ProductionZpCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "CPZP", "OZP", "RBP", "VoZP", "ZPS", "PZP", "VZP", "111"
    };

    public static readonly IReadOnlySet<string> PilotZpCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "PILOT", "PILOT-PZP"
    };

    /// <summary>
    /// Returns silently for null, empty, pilot or unknown codes, because only ProductionZpCodes
    /// membership is checked. For a production code it throws unless allowProductionSubmit is true,
    /// so "ozp" with the default false throws.
    /// </summary>
    public static void EnsureAllowed(string zp, bool allowProductionSubmit = false)
    {
        if (!IsProductionZp(zp))
            return;

        if (!allowProductionSubmit)
        {
            throw new PzpProductionSubmitBlockedException(
                $"Odeslání podání na produkční pojišťovnu '{zp}' je blokováno. " +
                "Pro ostré podání z FA nastavte AllowProductionSubmit = true. " +
                "NIKDY nenastavujte tuto hodnotu v automatických testech! " +
                "Pro Portál ZP používejte Zp = \"PILOT\" nebo \"PILOT-PZP\". " +
                "VZP Point (AIS) testovací prostředí nemá – ostré podání vyžaduje AllowProductionSubmit.");
        }
    }

    public static bool IsProductionZp(string zp) =>
        !string.IsNullOrEmpty(zp) && ProductionZpCodes.Contains(zp);

    public static bool IsPilotZp(string zp) =>
        !string.IsNullOrEmpty(zp) && PilotZpCodes.Contains(zp);
}

public class PzpProductionSubmitBlockedException : InvalidOperationException
{
    public PzpProductionSubmitBlockedException(string message) : base(message)
    {
    }
}
