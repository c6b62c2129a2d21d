using MelvoVex.Communications.Common;
using MelvoVex.Communications.Epmf.Models;

namespace MelvoVex.Communications.Epmf.Services;

/// <summary>Služba pro práci s Elektronickou Podatelnou MF.</summary>
public interface IEpmfService
{
    /// <summary>Odeslat elektronické podání (Príjem bez offline přístupu). Validace, CMS podpis, HTTP POST, parsing odpovědi.</summary>
    Task<ServiceResult<EpmfSubmitResult>> SubmitAsync(EpmfSubmitRequest request, CancellationToken ct = default);

    /// <summary>Dotázat se na stav doručení podání. Získá odpovědní soubor z EPMF podle čísla podání a hesla.</summary>
    Task<ServiceResult<EpmfDeliveryState>> GetDeliveryStateAsync(
        string receiptNumber,
        string receiptPassword,
        EpmfServerMode mode = EpmfServerMode.TestServer,
        CancellationToken ct = default);

    /// <summary>
    /// Načíst stav offline podání — získání odpovědi z EPMF portálu podle id/heslo (pro neregistrované účastníky).
    /// Pokud je zadán targetPath a state=4, uloží obsah odpovědi do souboru v targetPath.
    /// </summary>
    Task<ServiceResult<EpmfOfflineState>> GetOfflineStateAsync(
        string offlineId,
        string offlinePassword,
        EpmfServerMode mode = EpmfServerMode.TestServer,
        string? targetPath = null,
        CancellationToken ct = default);

    /// <summary>Ověřit potvrzení o přijetí — CMS podpis souboru .tsr.</summary>
    Task<ServiceResult<bool>> VerifyReceiptAsync(string receiptFilePath, CancellationToken ct = default);

    /// <summary>
    /// Parsovat .tsr potvrzení o přijetí EPMF (z příjmu nebo offline pro regular účastníky).
    /// Převede kódovaný obsah (valPotprij/valPotprijrt) z formátu base64 na string.
    /// </summary>
    Task<ServiceResult<EpmfSubmitResult>> ParseReceiptAsync(string receiptFilePath, CancellationToken ct = default);
}
