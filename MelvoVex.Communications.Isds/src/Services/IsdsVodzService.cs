/*
 * Moves large VoDZ data messages over SOAP, with every request posted to the single URL from
 * IsdsEnvironment.GetVodzUrl. Receiving either saves the signed ZFO envelope to a file, or gets
 * the envelope through IIsdsService and then fetches each attachment by index, decoding its Base64
 * content straight into a file. Sending happens in two phases: each file is first uploaded with
 * UploadAttachment, which returns an ID and two hashes, and CreateBigMessage then references those
 * results next to the envelope. Failures come back as ServiceResult values built by StatusFail or
 * ExceptionFail, and both of these also log.
 */
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;
using MelvoVex.Communications.Common;
using MelvoVex.Communications.Isds.Models;
using Microsoft.Extensions.Logging;

namespace MelvoVex.Communications.Isds.Services;

/// <summary>
/// Uses IIsdsService only to get the envelope in BigMessageDownloadAsync; every other server call
/// goes through _soap12.
/// </summary>
internal class IsdsVodzService : IIsdsVodzService
{
    private readonly IsdsSoapClient12 _soap12;
    private readonly IIsdsService _isds;
    private readonly ILogger<IsdsVodzService> _logger;

    public IsdsVodzService(IsdsSoapClient12 soap12, IIsdsService isds, ILogger<IsdsVodzService> logger)
    {
        _soap12 = soap12;
        _isds = isds;
        _logger = logger;
    }

    // ==================== PŘÍJEM ====================

    /// <summary>Stáhne obálku (ZFO) datové zprávy z VoDZ přes SignedBigMessageDownload.</summary>
    public async Task<ServiceResult<IsdsMessageDetail>> SignedBigMessageDownloadAsync(IsdsCredentials credentials, string messageId, string targetPath, CancellationToken ct = default)
    {
        try
        {
            // The ZFO is written to a file, so a null, empty or whitespace folder is rejected
            // before any directory or network work.
            if (string.IsNullOrWhiteSpace(targetPath))
                return ServiceResult<IsdsMessageDetail>.Fail("TargetPath je povinné pro stažení VoDZ ZFO (stream na disk).", "VALIDATION");

            // messageId is XML-encoded so characters such as < or & cannot break the request body.
            var body = $@"<SignedBigMessageDownload xmlns=""http://isds.czechpoint.cz/v20"">
  <dmID>{IsdsSoapClient12.XmlEncode(messageId)}</dmID>
</SignedBigMessageDownload>";

            // CreateDirectory does nothing if the folder exists. The file is named after
            // messageId, so repeated downloads of one message target the same path.
            Directory.CreateDirectory(targetPath);
            var zfoPath = Path.Combine(targetPath, $"{messageId}.zfo");
            var url = IsdsEnvironment.GetVodzUrl(credentials.UseTest);
            // The client is asked to decode the Base64 text of dmSignature into zfoPath. It
            // reports the status code and message, whether the element appeared, and how many
            // bytes were written.
            var dl = await _soap12.PostDownloadBase64ToFileAsync(url, body, credentials, "dmSignature", zfoPath, ct, messageId);

            // Status is checked first, so a server error is reported with its own code rather than
            // as EMPTY_ZFO.
            if (!IsdsSoapClient12.IsSuccess(dl.Code))
                return StatusFail<IsdsMessageDetail>(dl.Code, dl.Message, "ISDS VoDZ", nameof(SignedBigMessageDownloadAsync));

            // A success status still counts as a failure if dmSignature was absent or decoded to
            // zero bytes.
            if (!dl.ElementFound || dl.BytesWritten <= 0)
                return ServiceResult<IsdsMessageDetail>.Fail("ISDS VoDZ odpověď neobsahuje dmSignature (ZFO).", "EMPTY_ZFO");

            // Only DmId and SavedZfoPath are filled; the ZFO is not parsed, so the other envelope
            // fields stay unset.
            var detail = new IsdsMessageDetail { DmId = messageId, SavedZfoPath = zfoPath };
            return ServiceResult<IsdsMessageDetail>.Ok(detail);
        }
        catch (Exception ex)
        {
            return ExceptionFail<IsdsMessageDetail>(ex, "Chyba při stahování VoDZ (SignedBigMessageDownload)");
        }
    }

    /// <summary>Stáhne obálku (ZFO) odeslané datové zprávy z VoDZ přes SignedSentBigMessageDownload.</summary>
    public async Task<ServiceResult<IsdsMessageDetail>> SignedSentBigMessageDownloadAsync(IsdsCredentials credentials, string messageId, string targetPath, CancellationToken ct = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(targetPath))
                return ServiceResult<IsdsMessageDetail>.Fail("TargetPath je povinné pro stažení VoDZ ZFO (stream na disk).", "VALIDATION");

            // Same flow as SignedBigMessageDownloadAsync, differing only in the operation name and
            // error texts. Both name the file {messageId}.zfo, so a received and a sent copy with
            // the same ID in one folder target the same file.
            var body = $@"<SignedSentBigMessageDownload xmlns=""http://isds.czechpoint.cz/v20"">
  <dmID>{IsdsSoapClient12.XmlEncode(messageId)}</dmID>
</SignedSentBigMessageDownload>";

            Directory.CreateDirectory(targetPath);
            var zfoPath = Path.Combine(targetPath, $"{messageId}.zfo");
            var url = IsdsEnvironment.GetVodzUrl(credentials.UseTest);
            var dl = await _soap12.PostDownloadBase64ToFileAsync(url, body, credentials, "dmSignature", zfoPath, ct, messageId);

            if (!IsdsSoapClient12.IsSuccess(dl.Code))
                return StatusFail<IsdsMessageDetail>(dl.Code, dl.Message, "ISDS VoDZ", nameof(SignedSentBigMessageDownloadAsync));

            if (!dl.ElementFound || dl.BytesWritten <= 0)
                return ServiceResult<IsdsMessageDetail>.Fail("ISDS VoDZ odpověď neobsahuje dmSignature (ZFO).", "EMPTY_ZFO");

            var detail = new IsdsMessageDetail { DmId = messageId, SavedZfoPath = zfoPath };
            return ServiceResult<IsdsMessageDetail>.Ok(detail);
        }
        catch (Exception ex)
        {
            return ExceptionFail<IsdsMessageDetail>(ex, "Chyba při stahování odeslané VoDZ (SignedSentBigMessageDownload)");
        }
    }

    /// <summary>Stáhne obálku + všechny přílohy z VoDZ.</summary>
    public async Task<ServiceResult<IsdsMessageDetail>> BigMessageDownloadAsync(IsdsCredentials credentials, string messageId, string targetPath, CancellationToken ct = default)
    {
        try
        {
            // The envelope comes from the ordinary ISDS service, not the VoDZ endpoint; its
            // AttsNum decides how many attachments are requested below.
            var envelope = await _isds.DownloadMessageEnvelopeAsync(credentials, messageId, ct);
            if (!envelope.Success || envelope.Data == null)
                return ServiceResult<IsdsMessageDetail>.Fail(envelope.Error ?? "Nepodařilo se stáhnout obálku VoDZ.", envelope.ErrorCode ?? "ENVELOPE");

            var detail = envelope.Data;
            // ??= keeps an ID the envelope already has and falls back to messageId only when it is
            // null.
            detail.DmId ??= messageId;
            detail.IsVodz = true;
            // Whatever attachment list the envelope result held is replaced, so only files
            // downloaded below appear in the result.
            detail.Attachments = [];

            var attsNum = detail.AttsNum;
            // Zero or negative AttsNum fails before the disk is touched, even when no targetPath
            // was given.
            if (attsNum <= 0)
                return ServiceResult<IsdsMessageDetail>.Fail($"VoDZ {messageId}: obálka neobsahuje platný attsNum (počet příloh). Nelze stáhnout přílohy přes DownloadAttachment.", "MISSING_ATTSNUM");

            // With no folder, the method stops here and returns just the envelope, with IsVodz set
            // and an empty attachment list.
            if (string.IsNullOrEmpty(targetPath))
                return ServiceResult<IsdsMessageDetail>.Ok(detail);

            Directory.CreateDirectory(targetPath);

            // Indexes run from 0 to AttsNum-1; for example, AttsNum 3 requests attNum 0, 1 and 2
            // in that order. The first failure ends the loop and returns its error, and files
            // already saved stay in the folder.
            for (var attNum = 0; attNum < attsNum; attNum++)
            {
                var att = await DownloadAttachmentAsync(credentials, messageId, attNum, targetPath, ct);
                if (!att.Success || att.Data == null)
                    return ServiceResult<IsdsMessageDetail>.Fail(att.Error ?? $"Chyba při stahování přílohy {attNum} z VoDZ {messageId}.", att.ErrorCode ?? "ATTACHMENT");
                detail.Attachments.Add(att.Data);
            }
            return ServiceResult<IsdsMessageDetail>.Ok(detail);
        }
        catch (Exception ex)
        {
            return ExceptionFail<IsdsMessageDetail>(ex, "Chyba při stahování VoDZ příloh (BigMessageDownload)");
        }
    }

    /// <summary>
    /// Writes one attachment to a temporary dot-prefixed .partial file and only then moves it to
    /// its final name, so an unfinished download never occupies the attachment's name.
    /// </summary>
    private async Task<ServiceResult<IsdsAttachment>> DownloadAttachmentAsync(IsdsCredentials credentials, string messageId, int attNum, string targetPath, CancellationToken ct)
    {
        // The random GUID gives every call its own temporary name, even for the same message and
        // index.
        var partialPath = Path.Combine(targetPath, $".vodz_att_{attNum}_{Guid.NewGuid():N}.partial");
        try
        {
            var body = $@"<DownloadAttachment xmlns=""http://isds.czechpoint.cz/v20"">
  <dmID>{IsdsSoapClient12.XmlEncode(messageId)}</dmID>
  <attNum>{attNum}</attNum>
</DownloadAttachment>";

            Directory.CreateDirectory(targetPath);
            var url = IsdsEnvironment.GetVodzUrl(credentials.UseTest);
            // The decoded dmEncodedContent goes into the partial file; the same result also
            // carries the file description and types read from the response.
            var dl = await _soap12.PostDownloadBase64ToFileAsync(url, body, credentials, "dmEncodedContent", partialPath, ct, $"{messageId}_att{attNum}");

            if (!IsdsSoapClient12.IsSuccess(dl.Code))
                return StatusFail<IsdsAttachment>(dl.Code, dl.Message, "DownloadAttachment", nameof(DownloadAttachmentAsync));

            // A missing element or zero decoded bytes is treated as an empty attachment.
            if (!dl.ElementFound || dl.BytesWritten <= 0)
                return ServiceResult<IsdsAttachment>.Fail("Prázdný obsah přílohy", "EMPTY_ATTACHMENT");

            // The trimmed server description becomes the file name; a blank one falls back to
            // attachment_N, for example attachment_2 for the third file.
            var descr = !string.IsNullOrWhiteSpace(dl.DmFileDescr) ? dl.DmFileDescr!.Trim() : $"attachment_{attNum}";
            // GetFileName drops any directory part, so a description such as ../x.pdf is saved as
            // x.pdf inside targetPath.
            var safeName = Path.GetFileName(descr);
            // A description ending in a separator leaves an empty name, which also falls back to
            // attachment_N.
            if (string.IsNullOrEmpty(safeName)) safeName = $"attachment_{attNum}";

            // UniquePath picks a free name. Move with overwrite false throws if a file still
            // appears at that name, and that exception is handled by the catch below.
            var filePath = UniquePath(Path.Combine(targetPath, safeName));
            File.Move(partialPath, filePath, overwrite: false);

            // DmFileDescr keeps the trimmed server text, not the file name actually used. Missing
            // MIME and meta types default to application/octet-stream and main, and the content is
            // left on disk rather than in DmEncodedContent.
            return ServiceResult<IsdsAttachment>.Ok(new IsdsAttachment
            {
                DmFileDescr = descr,
                DmMimeType = dl.DmMimeType ?? "application/octet-stream",
                DmFileMetaType = dl.DmFileMetaType ?? "main",
                SavedPath = filePath,
            });
        }
        catch (Exception ex)
        {
            // The temporary file is deleted on any exception, and errors from the delete are
            // swallowed so the original exception is the one reported.
            try { if (File.Exists(partialPath)) File.Delete(partialPath); } catch { }
            return ExceptionFail<IsdsAttachment>(ex, $"Chyba při stahování přílohy {attNum}");
        }
    }

    /// <summary>
    /// Returns path unchanged if no file exists there. Otherwise it inserts _2 up to _999 before
    /// the extension, for example report.pdf then report_2.pdf, and if all of those are taken it
    /// uses a GUID suffix.
    /// </summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path) ?? "";
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var i = 2; i < 1000; i++)
        {
            var candidate = Path.Combine(dir, $"{name}_{i}{ext}");
            if (!File.Exists(candidate)) return candidate;
        }
        return Path.Combine(dir, $"{name}_{Guid.NewGuid():N}{ext}");
    }

    // ==================== ODESLÁNÍ ====================

    public async Task<ServiceResult<IsdsVodzUploadResult>> UploadAttachmentAsync(IsdsCredentials credentials, string fileName, string mimeType, byte[] fileBytes, CancellationToken ct = default)
    {
        // The MemoryStream wraps the array without copying. ownsSource is false because this
        // method's await using disposes the stream after the upload.
        await using var ms = new MemoryStream(fileBytes, writable: false);
        return await UploadAttachmentCoreAsync(credentials, fileName, mimeType, ms, ownsSource: false, ct);
    }

    /// <summary>
    /// ownsSource is false, so the caller keeps responsibility for disposing content.
    /// </summary>
    public async Task<ServiceResult<IsdsVodzUploadResult>> UploadAttachmentAsync(IsdsCredentials credentials, string fileName, string mimeType, Stream content, CancellationToken ct = default)
        => await UploadAttachmentCoreAsync(credentials, fileName, mimeType, content, ownsSource: false, ct);

    /// <summary>VoDZ s přílohou z disku: bez načtení celého souboru do paměti.</summary>
    public async Task<ServiceResult<IsdsVodzUploadResult>> UploadAttachmentFromFileAsync(IsdsCredentials credentials, string fileName, string mimeType, string filePath, CancellationToken ct = default)
    {
        // The path is resolved and checked before opening; a missing file returns FILE_NOT_FOUND
        // with the resolver's message.
        if (!IsdsAttachmentPath.TryResolveExistingFile(filePath, out var localPath, out var pathErr))
            return ServiceResult<IsdsVodzUploadResult>.Fail(pathErr, "FILE_NOT_FOUND");

        // This pass receives the resolved local path; UploadAttachmentCoreAsync sanitises the name
        // again, passing null.
        fileName = IsdsAttachmentPath.SanitizeFileDescr(fileName, localPath);
        // Opened for async reads with an 81920-byte buffer and shared read access. Nothing here
        // disposes fs, so it is handed over with ownsSource true.
        var fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        return await UploadAttachmentCoreAsync(credentials, fileName, mimeType, fs, ownsSource: true, ct);
    }

    /// <summary>
    /// Sends the request as a fixed prefix, the raw content stream and a fixed suffix, so the
    /// client fills in the element content between them and the body is never built as one string
    /// here.
    /// </summary>
    private async Task<ServiceResult<IsdsVodzUploadResult>> UploadAttachmentCoreAsync(IsdsCredentials credentials, string fileName, string mimeType, Stream content, bool ownsSource, CancellationToken ct)
    {
        try
        {
            fileName = IsdsAttachmentPath.SanitizeFileDescr(fileName, null);
            // mimeType and fileName go into attribute values and are XML-encoded for that reason.
            // The prefix ends with an open dmEncodedContent tag, which the suffix passed below
            // closes.
            var prefix = $@"<UploadAttachment xmlns=""http://isds.czechpoint.cz/v20""><dmFile dmMimeType=""{IsdsSoapClient12.XmlEncode(mimeType)}"" dmFileDescr=""{IsdsSoapClient12.XmlEncode(fileName)}""><dmEncodedContent>";
            var url = IsdsEnvironment.GetVodzUrl(credentials.UseTest);
            var doc = await _soap12.PostStreamingAsync(url, prefix, content, ownsSource, "</dmEncodedContent></dmFile></UploadAttachment>", credentials, ct, fileName);

            var (code, message) = IsdsSoapClient12.GetStatus(doc);
            if (!IsdsSoapClient12.IsSuccess(code))
                return StatusFail<IsdsVodzUploadResult>(code, message, doc, "ISDS VoDZ UploadAttachment", nameof(UploadAttachmentCoreAsync));

            // dmAttID and both hash elements are found by local name regardless of namespace, and
            // missing values become empty strings rather than errors.
            var dmAttID = IsdsSoapClient12.GetValue(doc, "dmAttID") ?? "";
            var hash1El = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "dmAttHash1");
            var hash2El = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "dmAttHash2");

            return ServiceResult<IsdsVodzUploadResult>.Ok(new IsdsVodzUploadResult
            {
                DmAttID = dmAttID,
                DmAttHash1 = hash1El?.Value ?? "",
                DmAttHash1Alg = IsdsSoapClient12.GetAttr(hash1El, "AttHashAlg") ?? "",
                DmAttHash2 = hash2El?.Value ?? "",
                DmAttHash2Alg = IsdsSoapClient12.GetAttr(hash2El, "AttHashAlg") ?? "",
                FileDescr = fileName,
            });
        }
        catch (Exception ex)
        {
            return ExceptionFail<IsdsVodzUploadResult>(ex, "Chyba při nahrávání VoDZ přílohy");
        }
    }

    /// <summary>Vytvoří velkou datovou zprávu (CreateBigMessage). Přílohy musí být již nahrány (UploadAttachment).</summary>
    public async Task<ServiceResult<string>> CreateBigMessageAsync(IsdsCredentials credentials, IsdsSendRequest request, IReadOnlyList<IsdsVodzUploadResult> uploadedFiles, CancellationToken ct = default)
    {
        try
        {
            // The envelope and file list are built as separate fragments and placed side by side
            // inside CreateBigMessage.
            var envelopeBody = BuildBigMessageEnvelope(request);
            var extFilesXml = BuildBigMessageExtFiles(uploadedFiles);
            var soapBody = $@"<CreateBigMessage xmlns=""http://isds.czechpoint.cz/v20"">
  {envelopeBody}
  {extFilesXml}
</CreateBigMessage>";

            var url = IsdsEnvironment.GetVodzUrl(credentials.UseTest);
            var doc = await _soap12.PostAsync(url, soapBody, credentials, ct);

            var (code, message) = IsdsSoapClient12.GetStatus(doc);
            if (IsdsSoapClient12.IsSuccess(code))
            {
                // On success the new message ID is read from dmID; if the response lacks it, an
                // empty string is returned as a success.
                var dmId = IsdsSoapClient12.GetValue(doc, "dmID") ?? "";
                return ServiceResult<string>.Ok(dmId);
            }

            return StatusFail<string>(code, message, doc, "ISDS VoDZ CreateBigMessage", nameof(CreateBigMessageAsync));
        }
        catch (Exception ex)
        {
            return ExceptionFail<string>(ex, "Chyba při odesílání VoDZ");
        }
    }

    /// <summary>
    /// Writes elements in the order of the calls below. OptElem adds the optional ones, while
    /// dbIDRecipient, dmAnnotation and both delivery flags are always written.
    /// </summary>
    private static string BuildBigMessageEnvelope(IsdsSendRequest req)
    {
        var sb = new StringBuilder();
        sb.Append("<dmEnvelope>");
        sb.Append(IsdsSoapClient12.OptElem("dmSenderOrgUnit", req.DmSenderOrgUnit));
        sb.Append(IsdsSoapClient12.OptElem("dmSenderOrgUnitNum", req.DmSenderOrgUnitNum));
        sb.Append($"<dbIDRecipient>{IsdsSoapClient12.XmlEncode(req.DbIDRecipient)}</dbIDRecipient>");
        sb.Append(IsdsSoapClient12.OptElem("dmRecipientOrgUnit", req.DmRecipientOrgUnit));
        sb.Append(IsdsSoapClient12.OptElem("dmRecipientOrgUnitNum", req.DmRecipientOrgUnitNum));
        sb.Append(IsdsSoapClient12.OptElem("dmToHands", req.DmToHands));
        sb.Append($"<dmAnnotation>{IsdsSoapClient12.XmlEncode(req.DmAnnotation)}</dmAnnotation>");
        sb.Append(IsdsSoapClient12.OptElem("dmRecipientRefNumber", req.DmRecipientRefNumber));
        sb.Append(IsdsSoapClient12.OptElem("dmSenderRefNumber", req.DmSenderRefNumber));
        sb.Append(IsdsSoapClient12.OptElem("dmRecipientIdent", req.DmRecipientIdent));
        sb.Append(IsdsSoapClient12.OptElem("dmSenderIdent", req.DmSenderIdent));
        sb.Append(IsdsSoapClient12.OptElem("dmLegalTitleLaw", req.DmLegalTitleLaw));
        sb.Append(IsdsSoapClient12.OptElem("dmLegalTitleYear", req.DmLegalTitleYear));
        sb.Append(IsdsSoapClient12.OptElem("dmLegalTitleSect", req.DmLegalTitleSect));
        sb.Append(IsdsSoapClient12.OptElem("dmLegalTitlePar", req.DmLegalTitlePar));
        sb.Append(IsdsSoapClient12.OptElem("dmLegalTitlePoint", req.DmLegalTitlePoint));
        // Both delivery flags are written as lowercase true or false, while dmOVM goes through
        // OptElemBool instead.
        sb.Append($"<dmPersonalDelivery>{(req.DmPersonalDelivery ? "true" : "false")}</dmPersonalDelivery>");
        sb.Append($"<dmAllowSubstDelivery>{(req.DmAllowSubstDelivery ? "true" : "false")}</dmAllowSubstDelivery>");
        sb.Append(IsdsSoapClient12.OptElemBool("dmOVM", req.DmOVM));
        sb.Append("</dmEnvelope>");
        return sb.ToString();
    }

    /// <summary>
    /// An empty list gives a self-closing dmFiles element. Otherwise each upload becomes one
    /// dmExtFile, in list order, with its meta type, attachment ID, both hashes and their
    /// algorithms as encoded attributes.
    /// </summary>
    private static string BuildBigMessageExtFiles(IReadOnlyList<IsdsVodzUploadResult> files)
    {
        if (files.Count == 0) return "<dmFiles/>";
        var sb = new StringBuilder();
        sb.Append("<dmFiles>");
        foreach (var f in files)
        {
            sb.Append($"<dmExtFile dmFileMetaType=\"{IsdsSoapClient12.XmlEncode(f.FileMetaType)}\"");
            sb.Append($" dmAttID=\"{IsdsSoapClient12.XmlEncode(f.DmAttID)}\"");
            sb.Append($" dmAttHash1=\"{IsdsSoapClient12.XmlEncode(f.DmAttHash1)}\"");
            sb.Append($" dmAttHash1Alg=\"{IsdsSoapClient12.XmlEncode(f.DmAttHash1Alg)}\"");
            sb.Append($" dmAttHash2=\"{IsdsSoapClient12.XmlEncode(f.DmAttHash2)}\"");
            sb.Append($" dmAttHash2Alg=\"{IsdsSoapClient12.XmlEncode(f.DmAttHash2Alg)}\"");
            sb.Append("/>");
        }
        sb.Append("</dmFiles>");
        return sb.ToString();
    }

    /// <summary>
    /// Formats the user-facing text with IsdsStatusParser, logs a warning that includes a response
    /// snippet limited to 800, and returns the raw status code as the error code.
    /// </summary>
    private ServiceResult<T> StatusFail<T>(string code, string message, XDocument doc, string prefix = "ISDS VoDZ", [CallerMemberName] string operation = "")
    {
        var formatted = IsdsStatusParser.FormatError(code, message, prefix);
        _logger.LogWarning(
            "ISDS VoDZ operace {Operation} selhala [{ErrorCode}]: {ErrorMessage}\n  SOAP: {Snippet}",
            operation, code, message, IsdsStatusParser.SoapSnippet(doc, 800));
        return ServiceResult<T>.Fail(formatted, code);
    }

    /// <summary>
    /// Overload for file downloads, which have no parsed response document, so the warning carries
    /// no SOAP snippet.
    /// </summary>
    private ServiceResult<T> StatusFail<T>(string code, string message, string prefix = "ISDS VoDZ", [CallerMemberName] string operation = "")
    {
        var formatted = IsdsStatusParser.FormatError(code, message, prefix);
        _logger.LogWarning("ISDS VoDZ operace {Operation} selhala [{ErrorCode}]: {ErrorMessage}", operation, code, message);
        return ServiceResult<T>.Fail(formatted, code);
    }

    /// <summary>Uživatelský text: chyby přihlášení k ISDS (<see cref="InvalidOperationException"/>) se vrací beze změny jako AUTH; ostatní výjimky s prefixem.</summary>
    private ServiceResult<T> ExceptionFail<T>(Exception ex, string userFacingPrefix, [CallerMemberName] string operation = "")
    {
        // Only an InvalidOperationException whose message contains one of the two fixed phrases
        // maps to AUTH, with the message passed through unchanged. The match is ordinal, so any
        // other wording falls through to EXCEPTION.
        if (ex is InvalidOperationException &&
            (ex.Message.Contains("Neplatné přihlašovací údaje", StringComparison.Ordinal) ||
             ex.Message.Contains("Přístup k ISDS byl odepřen", StringComparison.Ordinal)))
        {
            _logger.LogWarning("ISDS VoDZ {Operation}: {Message}", operation, ex.Message);
            return ServiceResult<T>.Fail(ex.Message, "AUTH");
        }

        // For example, an exception with message T during an upload becomes the prefix, a colon, a
        // space and T, is logged as an error with the exception, and is returned with code
        // EXCEPTION.
        var full = userFacingPrefix + ": " + ex.Message;
        _logger.LogError(ex, "ISDS VoDZ {Operation}: {Message}", operation, ex.Message);
        return ServiceResult<T>.Fail(full, "EXCEPTION");
    }
}
