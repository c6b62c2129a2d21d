/*
 * Plain data shapes for a data-box client: an enum and string constants for box types and
 * full-text search options, request objects for finding boxes and sending messages, and result
 * objects for owner, user, password and message records. No type here has behaviour, since every
 * member is an auto-property or a constant, so checking and parsing are left to the code that
 * fills or reads them. Dates and times are kept as strings, so nothing here checks their format.
 * The defaults on the request types decide what an unset field carries.
 */
using System.Collections.Generic;

namespace MelvoVex.Communications.Isds.Models;

/// <summary>
/// Each value is set explicitly and the numbers have gaps (4 to 9, 16 to 19, 21 to 29), so casting
/// an unlisted integer still compiles but gives a value with no name; check with Enum.IsDefined
/// where that matters.
/// </summary>
public enum IsdsDataBoxType
{
    FO = 1,
    PFO = 2,
    PO = 3,
    OVM = 10,
    OVM_NOTAR = 11,
    OVM_EXEKUT = 12,
    OVM_ADVOK = 13,
    OVM_ZNALEC = 14,
    OVM_TLUMOCNIK = 15,
    OVM_PO = 20,
    OVM_PFO = 30,
    OVM_FO = 31,
    OVM_REQ = 32,
    PFO_ADVOK = 33,
    PFO_DANPOR = 34,
    PFO_ZNALEC = 35,
    PFO_TLUMOCNIK = 36,
    PFO_ARCH = 37,
    PFO_AIAT = 38,
    PFO_AZI = 39
}

/// <summary>
/// Every member is nullable, so a field missing from a reply stays null rather than becoming an
/// empty string. DbType is a string, not IsdsDataBoxType, so any mapping to the enum is the
/// reader's job.
/// </summary>
public class IsdsOwnerInfo
{
    public string? DbID { get; set; }
    public string? DbType { get; set; }
    public string? Ic { get; set; }
    public string? PnGivenNames { get; set; }
    public string? PnLastName { get; set; }
    public string? FirmName { get; set; }
    public string? BiDate { get; set; }
    public string? BiCity { get; set; }
    public string? BiCounty { get; set; }
    public string? BiState { get; set; }
    public string? AdCode { get; set; }
    public string? AdCity { get; set; }
    public string? AdDistrict { get; set; }
    public string? AdStreet { get; set; }
    public string? AdNumberInStreet { get; set; }
    public string? AdNumberInMunicipality { get; set; }
    public string? AdZipCode { get; set; }
    public string? AdState { get; set; }
    public string? DbState { get; set; }
    /// <summary>
    /// Nullable bool keeps "not given" (null) apart from an explicit false; the same holds for
    /// AifoIsds below.
    /// </summary>
    public bool? DbOpenAddressing { get; set; }
    public string? DbIdOVM { get; set; }
    public bool? AifoIsds { get; set; }
    public string? DbUpperID { get; set; }
    public string? Nationality { get; set; }
}

public class IsdsPasswordInfo
{
    public string? PasswordExpDate { get; set; }
    public string? NotifEmail { get; set; }
    public bool? DontNotify { get; set; }
}

public class IsdsSearchRequest
{
    public string? DbType { get; set; }
    public string? DbId { get; set; }
    public string? Ic { get; set; }
    public string? PnGivenNames { get; set; }
    public string? PnLastName { get; set; }
    public string? FirmName { get; set; }
    public string? BiDate { get; set; }
    public string? AdCity { get; set; }
    public string? AdZipCode { get; set; }
    /// <summary>
    /// Defaults to "ANY", so a search that never sets this field still sends a status filter rather
    /// than null.
    /// </summary>
    public string? DbStatusFilter { get; set; } = "ANY";
}

/// <summary>
/// File to send
/// </summary>
public class IsdsFileToSend
{
    /// <summary>
    /// Unlike the fields below, which default to empty strings, this one starts as null, so code
    /// reading it must check for null.
    /// </summary>
    public string? FileGuid { get; set; }
    public string FileDescr { get; set; } = "";
    public string MimeType { get; set; } = "";
    /// <summary>
    /// Every file starts marked "main" until the caller changes it, so files meant as anything else
    /// must have this field set explicitly.
    /// </summary>
    public string FileMetaType { get; set; } = "main";
    public string EncodedContent { get; set; } = ""; // base64
}

/// <summary>
/// Send files and addressing details
/// </summary>
public class IsdsSendRequest
{
    public string DbIDRecipient { get; set; } = "";
    public string DmAnnotation { get; set; } = "";
    /// <summary>
    /// Together with the next line, a fresh request asks for no personal delivery and allows
    /// substitute delivery unless the caller changes them.
    /// </summary>
    public bool DmPersonalDelivery { get; set; } = false;
    public bool DmAllowSubstDelivery { get; set; } = true;
    /// <summary>
    /// Left null unless set, which keeps "not chosen" apart from false.
    /// </summary>
    public bool? DmOVM { get; set; }
    public string? DmSenderRefNumber { get; set; }
    public string? DmRecipientRefNumber { get; set; }
    public string? DmSenderIdent { get; set; }
    public string? DmRecipientIdent { get; set; }
    public string? DmSenderOrgUnit { get; set; }
    public string? DmSenderOrgUnitNum { get; set; }
    public string? DmRecipientOrgUnit { get; set; }
    public string? DmRecipientOrgUnitNum { get; set; }
    public string? DmToHands { get; set; }
    public string? DmLegalTitleLaw { get; set; }
    public string? DmLegalTitleYear { get; set; }
    public string? DmLegalTitleSect { get; set; }
    public string? DmLegalTitlePar { get; set; }
    public string? DmLegalTitlePoint { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can call Add without a null check. Nothing here stops a
    /// request from being sent with no files at all.
    /// </summary>
    public List<IsdsFileToSend> Files { get; set; } = new();
}

/// <summary>
/// These are string constants, not an enum, so a field that takes them accepts any string, and a
/// typo is not caught at compile time.
/// </summary>
public static class IsdsFullTextSearchTypes
{
    public const string General = "GENERAL";
    public const string Address = "ADDRESS";
    public const string Ico = "ICO";
    public const string IdOvm = "IDOVM";
    public const string DbId = "DBID";
}

/// <summary>
/// Same pattern as the search types above: plain strings, with no check that a value is one of
/// these six.
/// </summary>
public static class IsdsFullTextSearchScopes
{
    public const string All = "ALL";
    public const string Ovm = "OVM";
    public const string OvmMain = "OVM_MAIN";
    public const string Po = "PO";
    public const string Pfo = "PFO";
    public const string Fo = "FO";
}

/// <summary>
/// Information about the logged-in user
/// </summary>
public class IsdsUserInfo
{
    // Identification
    public string? IsdsID { get; set; }
    public string? PnGivenNames { get; set; }
    public string? PnLastName { get; set; }

    public string? AdCode { get; set; }
    public string? AdCity { get; set; }
    public string? AdDistrict { get; set; }
    public string? AdStreet { get; set; }
    public string? AdNumberInStreet { get; set; }
    public string? AdNumberInMunicipality { get; set; }
    public string? AdZipCode { get; set; }
    public string? AdState { get; set; }

    public string? BiDate { get; set; }

    public string? UserType { get; set; }
    public string? UserPrivils { get; set; }
    public string? Ic { get; set; }
    public string? FirmName { get; set; }

    public string? CaStreet { get; set; }
    public string? CaCity { get; set; }
    public string? CaZipCode { get; set; }
    public string? CaState { get; set; }

    // Flags
    public bool? AifoIsds { get; set; }
}

/// <summary>
/// Message record in a list of received or sent messages
/// </summary>
public class IsdsMessageRecord
{
    public string? DmId { get; set; }
    public string? DmAnnotation { get; set; }
    public string? DbIDSender { get; set; }
    public string? DmSender { get; set; }
    public string? DmSenderAddress { get; set; }
    public string? DbIDRecipient { get; set; }
    public string? DmRecipient { get; set; }
    public string? DmRecipientAddress { get; set; }
    public string? DmDeliveryTime { get; set; }
    public string? DmAcceptanceTime { get; set; }
    /// <summary>
    /// A plain int with no enum in this file, so the meaning of each code has to be handled by
    /// whoever reads it.
    /// </summary>
    public int DmMessageStatus { get; set; }
    public bool IsVodz { get; set; }
    public bool IsSpecialMessage { get; set; }
    /// <summary>
    /// A long rather than an int, so sizes above int.MaxValue (2,147,483,647) still fit.
    /// </summary>
    public long DmAttachmentSize { get; set; }
    public string? DmSenderRefNumber { get; set; }
    public string? DmSenderIdent { get; set; }
    public string? DmRecipientRefNumber { get; set; }
    public string? DmRecipientIdent { get; set; }
    public string? DmToHands { get; set; }
    /// <summary>
    /// Nullable here, while IsdsSendRequest uses a plain bool with a default, so a record read back
    /// can show "not given" where a send request cannot.
    /// </summary>
    public bool? DmPersonalDelivery { get; set; }
    public bool? DmAllowSubstDelivery { get; set; }
    public string? DmSenderOrgUnit { get; set; }
    public string? DmSenderOrgUnitNum { get; set; }
    public string? DmRecipientOrgUnit { get; set; }
    public string? DmRecipientOrgUnitNum { get; set; }
    public string? DmLegalTitleLaw { get; set; }
    public string? DmLegalTitleYear { get; set; }
    public string? DmLegalTitleSect { get; set; }
    public string? DmLegalTitlePar { get; set; }
    public string? DmLegalTitlePoint { get; set; }
}
