/*
 * Reads an ISDS SOAP response forward-only, collecting the status code and message, SOAP 1.1 or
 * 1.2 fault details and dmFile attributes. It decodes the named base64 element straight into a
 * file in 80 KiB chunks. A base64 element met after a non-success status is skipped. One met
 * before any status is written anyway, and the file is deleted afterwards if the final status is
 * not a success. An exception also deletes a started file and is rethrown.
 */
using System.Xml;

namespace MelvoVex.Communications.Isds;

/// <summary>
/// Streaming parse ISDS SOAP odpovědi: kontrola dbStatus před stažením base64
/// a zápis decodovaného souboru bez načtení celého XML / Base64 do paměti.
/// </summary>
internal static class IsdsSoapBase64Download
{
    /// <summary>
    /// The same 80 KiB size serves as the FileStream buffer and as the decode chunk.
    /// </summary>
    private const int DecodeBufferSize = 80 * 1024;

    /// <summary>
    /// ExtractStatusAndBase64ToFileAsync always fills Code and Message with non-empty values,
    /// falling back to NO_STATUS, UNKNOWN or placeholder texts.
    /// </summary>
    public sealed class Result
    {
        /// <summary>Stavový kód; <c>NO_STATUS</c>, pokud se nenašel dbStatus v odpovědi.</summary>
        public string Code { get; init; } = "NO_STATUS";
        public string Message { get; init; } = "";
        /// <summary>
        /// Reset to 0 when a written file is deleted because of a non-success status.
        /// </summary>
        public long BytesWritten { get; init; }
        /// <summary>
        /// True once decoding began, even if the file was deleted later.
        /// </summary>
        public bool ElementFound { get; init; }
        /// <summary>
        /// Taken from the last dmFile element that carries the attribute.
        /// </summary>
        public string? DmFileDescr { get; init; }
        public string? DmMimeType { get; init; }
        public string? DmFileMetaType { get; init; }
    }

    /// <summary>
    /// Projde XML stream: při úspěchu dbStatus dekóduje Base64 element do <paramref name="outputFilePath"/>.
    /// SOAP Fault povolen — kód/message se doplní, soubor se nezapíše.
    /// </summary>
    public static async Task<Result> ExtractStatusAndBase64ToFileAsync(
        Stream xmlStream,
        string base64ElementLocalName,
        string outputFilePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(xmlStream);
        ArgumentException.ThrowIfNullOrEmpty(base64ElementLocalName);
        ArgumentException.ThrowIfNullOrEmpty(outputFilePath);

        // Async is required for the reader's async calls; a DTD is refused and no external
        // resources are resolved.
        var settings = new XmlReaderSettings
        {
            Async = true,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
        };

        // Empty until a status or fault code is seen; the check before writing treats empty as
        // "not yet known".
        var code = "";
        var message = "";
        long bytesWritten = 0;
        var elementFound = false;
        var fileStarted = false;
        var insideFault = false;
        string? dmFileDescr = null;
        string? dmMimeType = null;
        string? dmFileMetaType = null;
        try
        {
            using var reader = XmlReader.Create(xmlStream, settings);
            // After ReadElementContent*/Skip the reader already stands on the next node, which must
            // not be skipped by another read.
            var onNextNode = false;
            while (onNextNode || await reader.ReadAsync().ConfigureAwait(false))
            {
                onNextNode = false;
                cancellationToken.ThrowIfCancellationRequested();
                
                // Fault is matched by local name alone, so any envelope prefix works; its end
                // element closes the fault scope.
                if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "Fault")
                {
                    insideFault = false;
                    continue;
                }
                
                if (reader.NodeType != XmlNodeType.Element) continue;
                var local = reader.LocalName;
                
                if (local == "Fault")
                {
                    insideFault = true;
                    continue;
                }

                if (insideFault)
                {
                    // faultstring (SOAP 1.1) and Text (SOAP 1.2) supply the message; SOAP_FAULT is
                    // set only when no code was read yet, so an earlier faultcode is kept.
                    if (local == "faultstring" || local == "Text")
                    {
                        var s = await reader.ReadElementContentAsStringAsync().ConfigureAwait(false);
                        onNextNode = true;
                        if (string.IsNullOrWhiteSpace(code)) code = "SOAP_FAULT";
                        if (!string.IsNullOrWhiteSpace(s)) message = s.Trim();
                    }
                    else if (local == "faultcode" || local == "Value")
                    {
                        // Each later faultcode or Value overwrites the code, so a nested subcode
                        // Value replaces the main one.
                        var s = await reader.ReadElementContentAsStringAsync().ConfigureAwait(false);
                        onNextNode = true;
                        if (!string.IsNullOrWhiteSpace(s)) code = s.Trim();
                    }
                    continue;
                }

                // Attributes missing on this dmFile keep the values from an earlier one.
                if (local == "dmFile" && reader.HasAttributes)
                {
                    dmFileDescr = reader.GetAttribute("dmFileDescr") ?? dmFileDescr;
                    dmMimeType = reader.GetAttribute("dmMimeType") ?? dmMimeType;
                    dmFileMetaType = reader.GetAttribute("dmFileMetaType") ?? dmFileMetaType;
                }

                // A suffix match catches dbStatusCode and dmStatusCode alike; a later one replaces
                // the earlier code.
                if (local.EndsWith("StatusCode", StringComparison.Ordinal))
                {
                    var s = await reader.ReadElementContentAsStringAsync().ConfigureAwait(false);
                    onNextNode = true;
                    code = s.Trim();
                    continue;
                }
                if (local.EndsWith("StatusMessage", StringComparison.Ordinal))
                {
                    var s = await reader.ReadElementContentAsStringAsync().ConfigureAwait(false);
                    onNextNode = true;
                    message = s.Trim();
                    continue;
                }

                if (!string.Equals(local, base64ElementLocalName, StringComparison.Ordinal))
                    continue;

                // An empty code means no status has arrived yet, so the data is written and judged
                // after the loop.
                if (!string.IsNullOrEmpty(code) && !IsdsStatusParser.IsSuccess(code))
                {
                    await reader.SkipAsync().ConfigureAwait(false);
                    onNextNode = true;
                    continue;
                }

                elementFound = true;
                var dir = System.IO.Path.GetDirectoryName(outputFilePath);
                if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);

                // FileMode.Create overwrites any existing file at that path.
                await using var fs = new FileStream(
                    outputFilePath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    DecodeBufferSize,
                    FileOptions.Asynchronous);

                fileStarted = true;
                var buffer = new byte[DecodeBufferSize];
                int read;
                // Returns 0 once the element's content is used up, leaving the reader on the
                // following node.
                while ((read = reader.ReadElementContentAsBase64(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await fs.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    bytesWritten += read;
                }
                onNextNode = true;
            }
        }
        catch
        {
            // A cancelled or failed read leaves a partial file, which is removed, ignoring
            // deletion errors, before the exception is rethrown.
            if (fileStarted && System.IO.File.Exists(outputFilePath))
            {
                try { System.IO.File.Delete(outputFilePath); } catch { }
            }
            throw;
        }

        // Example: a fault with only a faultstring ends as SOAP_FAULT plus its text, while a
        // response with neither code nor message yields NO_STATUS.
        if (string.IsNullOrEmpty(code) && string.IsNullOrEmpty(message))
        {
            code = "NO_STATUS";
            message = "Odpověď ISDS neobsahuje dbStatus/dmStatus.";
        }
        else
        {
            if (string.IsNullOrEmpty(code)) code = "UNKNOWN";
            if (string.IsNullOrEmpty(message)) message = "(bez StatusMessage)";
        }

        // Covers a status that arrives after the base64 data: a failing final code discards the
        // written file.
        if (!IsdsStatusParser.IsSuccess(code) && fileStarted && System.IO.File.Exists(outputFilePath))
        {
            try { System.IO.File.Delete(outputFilePath); } catch { }
            bytesWritten = 0;
        }

        return new Result
        {
            Code = code,
            Message = message,
            BytesWritten = bytesWritten,
            ElementFound = elementFound,
            DmFileDescr = dmFileDescr,
            DmMimeType = dmMimeType,
            DmFileMetaType = dmFileMetaType,
        };
    }
}
