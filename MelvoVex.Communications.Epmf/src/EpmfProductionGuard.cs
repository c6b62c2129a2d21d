namespace MelvoVex.Communications.Epmf;

/// <summary>
/// Hlídač bezpečnosti produkčního odesílání. Zajišťuje, že automatické testy ani
/// neopatrný programátor nemůže poslat EPMF s testovacím ISDS certifikátem.
/// </summary>
public static class EpmfProductionGuard
{
    /// <summary>
    /// Otisk testovacího certifikátu ISDS (VELRONIX software s.r.o. — Seal).
    /// </summary>
    public const string TestSealCertificateThumbprint     = "346a7c488af7c45efeadc81f55334f179677b749";

    /// <summary>
    /// Otisk testovacího osobního podpisu ISDS (VELRONIX software s.r.o. — Osobní podpis).
    /// </summary>
    public const string TestPersonalCertificateThumbprint = "52d21c582376408e037138a242e8002283e4f2a2";

    /// <summary>
    /// Compared ignoring case, so thumbprints written in upper case still match the lower-case
    /// constants.
    /// </summary>
    private static readonly HashSet<string> TestCertificateThumbprints = new(StringComparer.OrdinalIgnoreCase)
    {
        TestSealCertificateThumbprint,
        TestPersonalCertificateThumbprint,
    };

    /// <summary>
    /// Ověří bezpečnost odeslání a vyhodí výjimku při porušení pravidel.
    /// </summary>
    /// <exception cref="EpmfProductionSubmitBlockedException">
    /// Odeslání na produkci zablokováno — buď AllowProductionSubmit není true,
    /// nebo je zvolen testovací certifikát.
    /// </exception>
    public static void EnsureAllowed(string? certificateThumbprint, bool useProductionServer, bool allowProductionSubmit = false)
    {
        // Non-production submissions skip every check, so test certificates may be used freely
        // there.
        if (!useProductionServer) return;
        // Production needs explicit opt-in. The flag defaults to false, so callers that omit it
        // are always blocked here.
        if (!allowProductionSubmit) throw new EpmfProductionSubmitBlockedException(
            "Odeslání podání na produkční server EPO MF je v automatických testech zakázáno. " +
            "Nastavte AllowProductionSubmit = true pouze pro ruční testování ve FA.");

        // Checked only after opt-in, so even an explicitly allowed production submission fails
        // with either test certificate. A null or empty thumbprint passes this check.
        if (IsTestCertificate(certificateThumbprint))
            throw new EpmfProductionSubmitBlockedException(
                $"Certifikát s otiskem '{certificateThumbprint}' je testovací certifikát VELRONIX software s.r.o. " +
                "Pomocí tohoto certifikátu NELZE odeslat podání na produkční server EPO MF. " +
                "Použijte produkční certifikát nebo odesílejte na testovací prostředí.");
    }

    /// <summary>Ověří, zda je daný otisk s testovacím certifikátem.</summary>
    public static bool IsTestCertificate(string? thumbprint) =>
        !string.IsNullOrEmpty(thumbprint) && TestCertificateThumbprints.Contains(thumbprint);
}

/// <summary>
/// Chyba vyhodnocená jako „produkční odesílání je zakázáno"
/// (testy, testovací certifikát nebo nastavení uživatele).
/// </summary>
public class EpmfProductionSubmitBlockedException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so existing handlers for that type also catch
    /// blocked submissions.
    /// </summary>
    public EpmfProductionSubmitBlockedException(string message)
        : base(message) { }
}
