/*
 * Builds and reads the XML text exchanged with VZP Point AIS by string concatenation and substring
 * search, without an XML parser. A request Data element holds the service in Ucel, a login
 * sentence with a unique info value, and each file base64-encoded. That element is signed
 * separately, and WrapSignedDocument then puts it with the PEM signature inside Komunikace.
 * Replies are read by cutting out the first Data and Podpis elements, reading attributes by
 * literal name, and decoding Soubor bodies. The exact Data substring is kept so the signature can
 * be checked over the same characters.
 */
using System.Text;

namespace MelvoVex.Communications.Pzp.Services;

/// <summary>
/// XML envelope VZP AIS.
/// </summary>
public static class VzpAisEnvelope
{
    public const string LoginTextPrefix = "Přihlašuji se do VZP Point, předávám podání ";
    public const string LoginTextSuffix = " a po stažení protokolu se odhlašuji.";

    /// <summary>
    /// For example, "HOZ" gives "Přihlašuji se do VZP Point, předávám podání HOZ a po stažení
    /// protokolu se odhlašuji."
    /// </summary>
    public static string BuildLoginText(string sluzba) => LoginTextPrefix + sluzba + LoginTextSuffix;

    /// <summary>
    /// Local time to the second in yyyy-MM-dd HH:mm:ss, then '-', then the first 8 hex characters
    /// of a new GUID: 28 characters in all.
    /// </summary>
    public static string NewUnikatniInfo() =>
        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);

    /// <summary>Element Data včetně Prihlaseni a Soubory (to je předmětem PKCS#7 podpisu).</summary>
    public static string BuildDataElement(
        string sluzba,
        IReadOnlyList<(string Name, byte[] Bytes)> files,
        string? unikatniInfo = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sluzba);
        ArgumentNullException.ThrowIfNull(files);
        if (files.Count == 0)
        {
            throw new ArgumentException("Alespoň jeden soubor je povinný.", nameof(files));
        }

        // A null or blank value gets a freshly generated one.
        var info = string.IsNullOrWhiteSpace(unikatniInfo) ? NewUnikatniInfo() : unikatniInfo;
        var sb = new StringBuilder();
        // Attribute values and login text are escaped. Base64 needs no escaping. The returned
        // string is the exact text that gets signed.
        sb.Append("<Data Typ=\"POZADAVEK\" Ucel=\"").Append(XmlEscape(sluzba)).Append("\">");
        sb.Append("<Prihlaseni UnikatniInfo=\"").Append(XmlEscape(info)).Append("\">");
        sb.Append(XmlEscape(BuildLoginText(sluzba)));
        sb.Append("</Prihlaseni>");
        for (var i = 0; i < files.Count; i++)
        {
            var (name, bytes) = files[i];
            sb.Append("<Soubor Jmeno=\"").Append(XmlEscape(name)).Append("\" Format=\"BASE64\">");
            sb.Append(Convert.ToBase64String(bytes));
            sb.Append("</Soubor>");
        }

        sb.Append("</Data>");
        return sb.ToString();
    }

    public static string WrapSignedDocument(string dataElement, string pkcs7Pem)
    {
        var sb = new StringBuilder();
        // The Data string is appended unchanged, so the signed characters appear verbatim in the
        // sent document.
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.Append("<Komunikace>");
        sb.Append(dataElement);
        sb.Append("<Podpis>");
        sb.Append(pkcs7Pem.Trim());
        sb.Append("</Podpis>");
        sb.Append("</Komunikace>");
        return sb.ToString();
    }

    public static bool TryGetDataElement(string xml, out string dataXml)
    {
        dataXml = string.Empty;
        if (string.IsNullOrEmpty(xml))
        {
            return false;
        }

        // Takes the text from the first "<Data" through the first "</Data>" inclusive, so
        // attributes and children are kept verbatim. It fails when either is missing or the close
        // comes before the open.
        var start = xml.IndexOf("<Data", StringComparison.Ordinal);
        var end = xml.IndexOf("</Data>", StringComparison.Ordinal);
        if (start < 0 || end < 0 || end < start)
        {
            return false;
        }

        dataXml = xml[start..(end + "</Data>".Length)];
        return dataXml.StartsWith("<Data", StringComparison.Ordinal);
    }

    public static VzpAisParsedResponse ParseResponse(string xml)
    {
        if (!TryGetDataElement(xml, out var dataXml))
        {
            throw new InvalidOperationException("Odpověď VZP Point neobsahuje element Data.");
        }

        var typ = GetAttribute(dataXml, "Typ");
        var ucel = GetAttribute(dataXml, "Ucel");
        var chyba = GetAttribute(dataXml, "PZP_Chyba");
        // A missing or non-numeric PZP_IdPodani becomes 0.
        _ = int.TryParse(GetAttribute(dataXml, "PZP_IdPodani"), out var idp);

        string? podpis = null;
        // Podpis is searched in the whole reply, because it sits outside Data.
        if (TryGetElementInner(xml, "Podpis", out var p7))
        {
            podpis = p7.Trim();
        }

        var soubory = ParseSoubory(dataXml);
        string? protocolLog = null;
        string? errorLog = null;
        // Files with other names are ignored. If a name repeats, the last one wins.
        foreach (var (name, format, body) in soubory)
        {
            var decoded = DecodeSoubor(format, body);
            if (name.Equals("protocol.log", StringComparison.OrdinalIgnoreCase))
            {
                protocolLog = decoded;
            }
            else if (name.Equals("error.log", StringComparison.OrdinalIgnoreCase))
            {
                errorLog = decoded;
            }
        }

        return new VzpAisParsedResponse(
            typ,
            ucel,
            string.IsNullOrEmpty(chyba) ? "ERR" : chyba,
            idp,
            dataXml,
            podpis,
            protocolLog,
            errorLog);
    }

    /// <summary>
    /// '&amp;' is replaced first so the entities added afterwards are not escaped again. For
    /// example, "a&lt;b&amp;c" becomes "a&amp;lt;b&amp;amp;c". Apostrophes stay as they are, since
    /// every attribute built here is double-quoted.
    /// </summary>
    public static string XmlEscape(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return value
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);
    }

    private static List<(string Name, string Format, string Body)> ParseSoubory(string dataXml)
    {
        var list = new List<(string, string, string)>();
        var idx = 0;
        while (true)
        {
            // Each pass moves idx past the matched "</Soubor>", and the loop ends at the first
            // Soubor without a closing tag.
            var start = dataXml.IndexOf("<Soubor", idx, StringComparison.Ordinal);
            if (start < 0)
            {
                break;
            }

            var openEnd = dataXml.IndexOf('>', start);
            var close = dataXml.IndexOf("</Soubor>", openEnd, StringComparison.Ordinal);
            if (openEnd < 0 || close < 0)
            {
                break;
            }

            // The tag is the text from "<Soubor" through its first '>'. The body is everything up
            // to the next "</Soubor>", trimmed.
            var tag = dataXml[start..(openEnd + 1)];
            var body = dataXml[(openEnd + 1)..close];
            list.Add((
                GetAttribute(tag, "Jmeno"),
                GetAttribute(tag, "Format"),
                body.Trim()));
            idx = close + "</Soubor>".Length;
        }

        return list;
    }

    private static string DecodeSoubor(string format, string body)
    {
        // Any format containing "BASE64", ignoring case, is decoded after whitespace is removed,
        // so line-wrapped base64 still parses. Other formats are returned raw, with no entity
        // decoding.
        if (format.Contains("BASE64", StringComparison.OrdinalIgnoreCase))
        {
            return DecodeLogBytes(Convert.FromBase64String(StripWhitespace(body)));
        }

        return body;
    }

    /// <summary>
    /// Dekóduje log z odpovědi jako UTF-8; při neplatném UTF-8 použije kódovou stránku 852.
    /// </summary>
    public static string DecodeLogBytes(byte[] raw)
    {
        // Code page 852 is available on .NET only after the code pages provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var utf8 = Encoding.UTF8.GetString(raw);
        // UTF-8 decoding turns invalid byte sequences into U+FFFD, and any such character makes
        // the whole input be decoded again as 852. Trailing NUL characters are trimmed only on the
        // UTF-8 path.
        if (utf8.Contains('\uFFFD')) // Invalid UTF-8
        {
            return Encoding.GetEncoding(852).GetString(raw);
        }

        return utf8.TrimEnd('\0');
    }

    private static string StripWhitespace(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            if (!char.IsWhiteSpace(ch))
            {
                sb.Append(ch);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Finds the first literal name="…" in the fragment and returns its value unescaped. A missing
    /// or single-quoted attribute gives an empty string.
    /// </summary>
    private static string GetAttribute(string fragment, string name)
    {
        var key = name + "=\"";
        var i = fragment.IndexOf(key, StringComparison.Ordinal);
        if (i < 0)
        {
            return string.Empty;
        }

        var start = i + key.Length;
        var end = fragment.IndexOf('"', start);
        return end >= 0 ? fragment[start..end] : string.Empty;
    }

    /// <summary>
    /// The opening tag must be exactly &lt;name&gt; with no attributes. The first opening tag and
    /// the first closing tag are used.
    /// </summary>
    private static bool TryGetElementInner(string xml, string name, out string inner)
    {
        inner = string.Empty;
        var open = "<" + name + ">";
        var close = "</" + name + ">";
        var a = xml.IndexOf(open, StringComparison.Ordinal);
        var b = xml.IndexOf(close, StringComparison.Ordinal);
        if (a < 0 || b < 0 || b < a)
        {
            return false;
        }

        inner = xml[(a + open.Length)..b];
        return true;
    }
}

/// <summary>
/// Rozparsovaná odpověď VZP Point (AIS) pro jeden <c>Data</c> element.
/// </summary>
public sealed record VzpAisParsedResponse(
	string Typ,
	string Ucel,
	string KodChyby,
	int IdPodani,
	string DataElement,
	string? PodpisPem,
	string? ProtocolLog,
	string? ErrorLog);
