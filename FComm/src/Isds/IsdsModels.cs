namespace FComm.Isds;

/// <summary>
/// Request pro operace s ISDS.
///   - Login: přihlašovací jméno k datové schránce
///   - Password: heslo k datové schránce
///   - UseTest: true = testovací prostředí, false = produkce
/// </summary>
public class IsdsBaseRequest
{
    /// <summary>true = testovací prostředí, false = produkce</summary>
    public bool UseTest { get; set; }

    /// <summary>Přihlašovací jméno datové schránky</summary>
    public string Login { get; set; } = "";

    /// <summary>Heslo datové schránky</summary>
    public string Password { get; set; } = "";
}

/// <summary>
/// TargetPath is optional; MessageId defaults to an empty string, not null.
/// </summary>
public class IsdsMessageRequest : IsdsBaseRequest
{
    public string MessageId { get; set; } = "";
    public string? TargetPath { get; set; }
}

public class IsdsCheckDataBoxRequest : IsdsBaseRequest
{
    /// <summary>Identifikátor datové schránky k ověření (7 znaků)</summary>
    public string DbId { get; set; } = "";
}

/// <summary>
/// Paging starts at Offset 1 with 100 items by default.
/// </summary>
public class IsdsListMessagesRequest : IsdsBaseRequest
{
    public string? From { get; set; }
    public string? To { get; set; }
    public int Offset { get; set; } = 1;
    public int Limit { get; set; } = 100;
}

/// <summary>
/// All search criteria are optional, and which of them apply depends on DbType, as the member
/// comments note.
/// </summary>
public class IsdsFindDataBoxRequest : IsdsBaseRequest
{
    /// <summary>Typ osoby vlastníka: PFO, PO, POFO, FO, OVM, ANY</summary>
    public string? DbType { get; set; }
    /// <summary>Identifikátor datové schránky (7 znaků)</summary>
    public string? DbId { get; set; }
    /// <summary>IČO (6 pro PFO, 8 pro PO/POFO)</summary>
    public string? Ic { get; set; }
    /// <summary>Křestní jména (pro PFO/POFO)</summary>
    public string? PnGivenNames { get; set; }
    /// <summary>Příjmení (pro PFO/POFO)</summary>
    public string? PnLastName { get; set; }
    /// <summary>Obchodní firma (pro PO/POFO)</summary>
    public string? FirmName { get; set; }
    /// <summary>Datum narození YYYY-MM-DD (pro PFO/FO s IČO)</summary>
    public string? BiDate { get; set; }
    /// <summary>Obec adresy</summary>
    public string? AdCity { get; set; }
    /// <summary>PSČ adresy</summary>
    public string? AdZipCode { get; set; }
    /// <summary>Filter stavu schránky: ANY, NOT_YET_ACCESSIBLE, ALL_TIME_READY, OPENED_ACCESSIBLE, UNACCESSIBLE</summary>
    public string DbStatusFilter { get; set; } = "ANY";
}

/// <summary>
/// Page and PageSize default to 0 when the client sends none.
/// </summary>
public class IsdsFullTextSearchEndpointRequest : IsdsBaseRequest
{
    /// <summary>AF | PH | MB</summary>
    public string? SearchType { get; set; }
    /// <summary>All | Found</summary>
    public string? SearchScope { get; set; }
    public string SearchText { get; set; } = "";
    public int Page { get; set; }
    public int PageSize { get; set; }
}

/// <summary>
/// The content can come from EncodedContent, FilePath or FileGuid; all three are nullable.
/// </summary>
public class IsdsFileInput
{
    /// <summary>Obsah souboru</summary>
    public string? EncodedContent { get; set; }
    public string? FilePath { get; set; }
    public string? FileGuid { get; set; }
    /// <summary>Popis souboru</summary>
    public string FileDescr { get; set; } = "";
    /// <summary>MIME typ</summary>
    public string MimeType { get; set; } = "";
    /// <summary>
    /// The file role defaults to "main".
    /// </summary>
    public string FileMetaType { get; set; } = "main";
}

public class IsdsSendMessageRequest : IsdsBaseRequest
{
    /// <summary>Příznak doručení jen osobně do vlastních rukou</summary>
    public bool DmPersonalDelivery { get; set; }
    /// <summary>null = neurčeno, true = odesílatel je OVM, false = odesílatel NENÍ OVM</summary>
    public bool? DmOVM { get; set; }
    public string? DmSenderRefNumber { get; set; }
    public string? DmRecipientRefNumber { get; set; }
    public string? DmSenderIdent { get; set; }
    public string? DmRecipientIdent { get; set; }
    public string? DmSenderOrgUnit { get; set; }
    public string? DmSenderOrgUnitNum { get; set; }
    public string? DmRecipientOrgUnit { get; set; }
    public string? DmRecipientOrgUnitNum { get; set; }
    /// <summary>Do vlastních rukou (konkrétní jméno osoby)</summary>
    public string? DmToHands { get; set; }
    /// <summary>
    /// The recipient defaults to an empty string even though the type is nullable.
    /// </summary>
    public string? DbIDRecipient { get; set; } = "";
    public string DmAnnotation { get; set; } = "";
    public List<IsdsFileInput> Files { get; set; } = new();
    /// <summary>Platná právní norma</summary>
    public string? DmLegalTitleLaw { get; set; }
    public string? DmLegalTitleYear { get; set; }
    public string? DmLegalTitleSect { get; set; }
    public string? DmLegalTitlePar { get; set; }
    public string? DmLegalTitlePoint { get; set; }
    /// <summary>Povolit náhradní doručení</summary>
    public bool DmAllowSubstDelivery { get; set; } = true;
}
