using System.Security.Cryptography.X509Certificates;

namespace MelvoVex.Communications.Cssz;

/// <summary>Bezpečnostní pojistka pro odesílání platných i testovacích podání na produkční server ČSSZ VREP.</summary>
public static class CsszProductionGuard
{
    /// <summary>
    /// This set is process-wide and starts empty, so until AddBlockedThumbprint is called no
    /// certificate is blocked. A plain HashSet is not synchronised for concurrent Add and Contains.
    /// </summary>
    private static readonly HashSet<string> BlockedThumbprints = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Ověří, že odeslání na produkční server je z FA povoleno a podpisový certifikát je autorizován.</summary>
    public static void EnsureAllowed(string signerThumbprint, bool useProductionServer, bool allowProductionSubmit = false)
    {
        // Sending to the test server is never restricted by this guard.
        if (!useProductionServer)
            return;

        // 1. Hlavní blokovací flag pro automatické testy (zajišťuje, že se nad produkcí testy neodpálí)
        if (!allowProductionSubmit)
            throw new CsszProductionSubmitBlockedException("Odeslání podání na produkční server ČSSZ VREP je blokováno. Pro ruční produkční podání z FA nastavte AllowProductionSubmit = true. NIKDY nenastavujte tuto hodnotu v automatických testech!");

        // 2. Blokace konkrétního testovacího certifikátu (pojistka proti záměně testovacího certifikátu v FA produkčním rozhraní)
        if (IsBlockedForProduction(signerThumbprint))
            throw new CsszProductionSubmitBlockedException($"Certifikát s otiskem '{signerThumbprint}' je zablokován pro odesílání na produkční server ČSSZ VREP. Tento certifikát je evidován jako testovací. Přidejte produkční certifikát nebo odesílejte na testovací server.");
    }

    /// <summary>Určí, zda je daný otisk zablokovaný pro produkční odesílání.</summary>
    public static bool IsBlockedForProduction(string thumbprint)
    {
        // An empty or null thumbprint is never considered blocked.
        if (string.IsNullOrEmpty(thumbprint))
            return false;
        return BlockedThumbprints.Contains(thumbprint);
    }

    /// <summary>Přidá otisk testovacího certifikátu na seznam zakázaných pro produkci (pro testovací účely).</summary>
    public static void AddBlockedThumbprint(string thumbprint)
    {
        if (!string.IsNullOrEmpty(thumbprint))
            BlockedThumbprints.Add(thumbprint);
    }
}

/// <summary>Výjimka vyhozená, když FA nesmí odeslat podání na produkční server.</summary>
public class CsszProductionSubmitBlockedException : InvalidOperationException
{
    public CsszProductionSubmitBlockedException(string message) : base(message) { }
}
