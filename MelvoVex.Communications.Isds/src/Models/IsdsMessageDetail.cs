namespace MelvoVex.Communications.Isds.Models;

/// <summary>
/// The message detail is shared by normal downloads and VoDZ downloads. For VoDZ, IsVodz is true
/// and the saved files are recorded in SavedZfoPath and in each attachment's SavedPath.
/// </summary>
public class IsdsMessageDetail
{
    public string DmId { get; set; }
    public string DmAnnotation { get; set; }
    public string DbIDSender { get; set; }
    public string DmSender { get; set; }
    public string DmSenderAddress { get; set; }
    public string DbIDRecipient { get; set; }
    public string DmRecipient { get; set; }
    public string DmRecipientAddress { get; set; }
    /// <summary>Datum a čas dodání datové zprávy (okamžik, kdy prošla do datové schránky příjemce)</summary>
    public string DmDeliveryTime { get; set; }
    /// <summary>Datum a čas doručení datové zprávy (okamžik, kdy se datová zpráva stala doručenou)</summary>
    public string DmAcceptanceTime { get; set; }
    public int DmMessageStatus { get; set; }
    public bool IsSpecialMessage { get; set; }
    public bool IsVodz { get; set; }
    /// <summary>Počet příloh (z obálky — potřeba pro BigMessageDownload).</summary>
    public int AttsNum { get; set; }
    public string DmSenderRefNumber { get; set; }
    public string DmSenderIdent { get; set; }
    public string DmRecipientRefNumber { get; set; }
    public string DmRecipientIdent { get; set; }
    public string DmSenderOrgUnit { get; set; }
    public string DmSenderOrgUnitNum { get; set; }
    public string DmRecipientOrgUnit { get; set; }
    public string DmRecipientOrgUnitNum { get; set; }
    public string DmToHands { get; set; }
    public string DmLegalTitleLaw { get; set; }
    public string DmLegalTitleYear { get; set; }
    public string DmLegalTitleSect { get; set; }
    public string DmLegalTitlePar { get; set; }
    public string DmLegalTitlePoint { get; set; }
    /// <summary>
    /// Nullable so that a missing element in the envelope can be told apart from false.
    /// </summary>
    public bool? DmPersonalDelivery { get; set; }
    public bool? DmAllowSubstDelivery { get; set; }
    public bool? DmOVM { get; set; }
    public string RawZfo { get; set; }
    /// <summary>
    /// Cesta k uloženému souboru .zfo obálky na disku.
    /// </summary>
    public string SavedZfoPath { get; set; }
    public List<IsdsAttachment> Attachments { get; set; } = new();
}
