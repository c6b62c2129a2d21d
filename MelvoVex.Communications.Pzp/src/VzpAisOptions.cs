namespace MelvoVex.Communications.Pzp;

/// <summary>
/// Konfigurace VZP Point (sekce „AIS – příjem úhradových dokladů“).
/// </summary>
/// <remarks>
/// Kanál: POST multipart na kom_brana.phtml, autentizace X.509 do AIS-ETAG v PKCS#7,
/// servisní kódy ETAG: POST_FR (HOZ), POST_AGP (PPPZ). Není SOAP jako u dalších pojišťoven.
/// </remarks>
public sealed class VzpAisOptions
{
    /// <summary>
    /// Configuration section name; AddPzp does not bind it by itself.
    /// </summary>
    public const string SectionName = "VzpAis";

    /// <summary>
    /// Adresa příjmové brány VZP Point. Primární server je <c>https://point.vzp.cz/kom_brana.phtml</c>
    /// (<c>https://point2.vzp.cz/kom_brana.phtml</c> je zálohový – <see href="https://point.vzp.cz/"/>).
    /// TLS certifikát brány musí být v důvěryhodném úložišti OS.
    /// </summary>
    public string GatewayUrl { get; set; } = "https://point.vzp.cz/kom_brana.phtml";

    /// <summary>Public klíč portálu pro ověření CMS – PEM (<c>portal_sign.pem</c>).</summary>
    /// <remarks>Prostředí: <c>https://point.vzp.cz/portal_test.pem</c>.</remarks>
    public string PortalSignPemUrl { get; set; } = "https://point.vzp.cz/portal_sign.pem";
}
