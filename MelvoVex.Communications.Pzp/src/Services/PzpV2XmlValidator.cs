/*
 * Checks PZP XML v2 files (HOZ.v2 and PPPZ.v2) before they are prepared. For one file, ResolveXsd
 * picks one of two embedded XSDs from the service string, the file is read, CheckRootNamespace
 * checks its first element with an XmlReader, and the XML and schema text go to the injected
 * validation service. The static helpers read the first 4096 characters of each file to detect its
 * format, then decide one effective service for a whole set and reject mixed sets. Problems come
 * back as Czech message strings, with null meaning pass, rather than as exceptions.
 */
using System.IO;
using System.Reflection;
using System.Xml;
using MelvoVex.Communications.Xml.Models;
using MelvoVex.Communications.Xml.Services;

namespace MelvoVex.Communications.Pzp.Services;

/// <summary>
/// Structural (XSD) pre-check XML v2 obálek HOZ/PPPZ VZP Point PZP proti
/// embedded XSD v <c>Schemas/</c>.
/// </summary>
public sealed class PzpV2XmlValidator
{
    public const string HozNamespace = "http://xmlns.vzp.cz/hromadneOznameniZamestnavatele/v2";
    public const string PppzNamespace = "http://xmlns.vzp.cz/PrehledPlatbyZamestnavatele/v9";
    /// <summary>
    /// Not read anywhere in this project.
    /// </summary>
    public const string PilotKodZp = "999";

    private const string HozResource = "MelvoVex.Communications.Pzp.Schemas.hoz-v2.xsd";
    private const string PppzResource = "MelvoVex.Communications.Pzp.Schemas.pppz-v2.xsd";

    /// <summary>
    /// Each schema is read from the assembly only on first use of its service. Lazy&lt;T&gt; in its
    /// default mode caches a factory exception, so a missing resource fails every later access in
    /// the same way.
    /// </summary>
    private static readonly Lazy<string> HozXsd = new(() => LoadEmbedded(HozResource));
    private static readonly Lazy<string> PppzXsd = new(() => LoadEmbedded(PppzResource));

    private readonly IXmlValidationService _xmlValidator;

    public PzpV2XmlValidator(IXmlValidationService xmlValidator)
    {
        _xmlValidator = xmlValidator;
    }

    /// <summary>
    /// Null = soubor OK nebo služba není varianta xml.v2; jinak text chyby
    /// (kořen/namespace nebo XSD validace jednoho souboru).
    /// </summary>
    public string? ValidateIfXmlV2(string sluzba, string filePath)
    {
        // Any service other than HOZ.v2 or PPPZ.v2 (compared ignoring case) gets null here, so the
        // file is not even read.
        var xsd = ResolveXsd(sluzba);
        if (xsd is null)
        {
            return null; // ne-v2 varianta nebo jiná služba: prepare to standardně rozliší
        }

        string xml;
        try
        {
            // Missing files and access errors become a message instead of an exception.
            xml = File.ReadAllText(filePath);
        }
        catch (Exception ex)
        {
            return $"Nelze načíst XML soubor '{filePath}': {ex.Message}";
        }

        // The root is checked before the XSD run, so a file of the wrong agenda or malformed XML
        // gives one clear message instead of a list of schema errors.
        var rootCheck = CheckRootNamespace(xml, sluzba, Path.GetFileName(filePath));
        if (rootCheck is not null)
        {
            return rootCheck;
        }

        var result = _xmlValidator.Validate(xml, xsd, additionalSchemas: null);
        if (result.Valid)
        {
            return null;
        }

        var messages = result.Errors
            .Where(e => e.Severity != "Warning")
            .Take(8)
            .Select(e => e.Line > 0 ? $"řádek {e.Line}, sloupec {e.Column}: {e.Message}" : e.Message);
        return $"Soubor '{Path.GetFileName(filePath)}' není validní vůči XSD {sluzba}: " + string.Join("; ", messages);
    }

    /// <summary>
    /// Typ souboru podle hlavičky: root element/namespace rozhodne o sluzba.
    /// Nečitelný soubor nebo neznámá hlavička = nelze formát poznat.
    /// </summary>
    public static bool LooksLikeXmlV2(string filePath, out string? detectedService)
    {
        detectedService = null;
        try
        {
            // Detection is a plain ordinal substring test on the head only. A root name or
            // namespace URI anywhere in the first 4096 characters counts. HOZ is tested first, so
            // a head containing both markers is taken as HOZ.v2.
            var head = ReadHead(filePath, 4096);
            if (head.Contains("hromadneOznameniZamestnavatele", StringComparison.Ordinal)
                || head.Contains(HozNamespace, StringComparison.Ordinal))
            {
                detectedService = "HOZ.v2";
                return true;
            }

            if (head.Contains("prehledPlatbyZamestnavatele", StringComparison.Ordinal)
                || head.Contains(PppzNamespace, StringComparison.Ordinal))
            {
                detectedService = "PPPZ.v2";
                return true;
            }
        }
        catch
        {
        }

        // An unreadable file, or a header with no known marker, leaves detectedService null and
        // counts as the original (non-v2) format.
        return false;
    }

    /// <summary>
    /// Určí efektivní sluzba podle hlaviček souborů celého setu; odmítne smíšené
    /// formáty, míchání v2 s původním formátem i nesoulad agendy se zvolenou sluzba.
    /// </summary>
    public static bool TryResolveEffectiveSluzba(
        string requestedSluzba,
        IReadOnlyList<string> filePaths,
        out PzpSluzbaResolution resolution,
        out string? errorMessage)
    {
        // This default, the requested service unswitched, is what an all-legacy or empty set
        // returns.
        resolution = new PzpSluzbaResolution(requestedSluzba, false);
        errorMessage = null;
        string? detected = null; // detekovaná agenda setu (z hlaviček)
        var legacyNames = new List<string>();

        foreach (var raw in filePaths)
        {
            // Paths are trimmed before detection, and the trimmed file name is what legacy error
            // messages list.
            var file = raw.Trim();
            if (LooksLikeXmlV2(file, out var v2) && v2 is not null)
            {
                // The first v2 file fixes the agenda, and a later v2 file of the other type fails
                // at once. For example, [a.xml HOZ.v2, b.xml PPPZ.v2] stops at b.xml.
                if (detected is not null && !v2.Equals(detected, StringComparison.OrdinalIgnoreCase))
                {
                    errorMessage =
                        $"Soubory obsahují různé XML formáty ({detected} a {v2}). " +
                        "Jedno volání smí mít jen jeden typ podání.";
                    return false;
                }

                detected = v2;
                continue;
            }

            legacyNames.Add(Path.GetFileName(file));
        }

        // No v2 file at all, which includes an empty list, succeeds with the request left as it
        // is.
        if (detected is null)
        {
            return true; // nikde žádný root kód: sluzba beze změny, prepare rozhodne standardně
        }

        // Once any file is v2, every non-v2 file in the set is an error, and all their names are
        // listed together.
        if (legacyNames.Count > 0)
        {
            errorMessage =
                $"Nelze míchat XML {detected} se soubory v původním formátu " +
                $"({string.Join(", ", legacyNames)}).";
            return false;
        }

        if (!PzpServiceCodes.SameAgenda(requestedSluzba, detected))
        {
            errorMessage =
                $"Soubor je XML {detected}, ale Sluzba je '{requestedSluzba}'.";
            return false;
        }

        // The resolution switches to the detected v2 code whenever the requested value differs
        // from it ignoring case but SameAgenda accepted the pair. Requesting "HOZ.v2" itself gives
        // IsSwitched false.
        var isSwitched = !requestedSluzba.Equals(detected, StringComparison.OrdinalIgnoreCase);
        resolution = new PzpSluzbaResolution(detected, isSwitched);

        return true;
    }

    // =================================================================
    //  interní
    // =================================================================

    private static string? CheckRootNamespace(string xml, string sluzba, string fileName)
    {
        string expectedNamespace;
        string expectedRoot;
        // Every service other than HOZ.v2 is checked as PPPZ. Through ValidateIfXmlV2 only PPPZ.v2
        // reaches the else branch, because ResolveXsd filtered the rest.
        if (sluzba.Equals("HOZ.v2", StringComparison.OrdinalIgnoreCase))
        {
            expectedNamespace = HozNamespace;
            expectedRoot = "hromadneOznameniZamestnavatele";
        }
        else
        {
            expectedNamespace = PppzNamespace;
            expectedRoot = "prehledPlatbyZamestnavatele";
        }

        try
        {
            using var reader = XmlReader.Create(new StringReader(xml));
            // This skips the declaration, comments, processing instructions and whitespace, and
            // stops at the first element or at end of input.
            while (reader.Read() && reader.NodeType != XmlNodeType.Element)
            {
            }

            if (reader.NodeType != XmlNodeType.Element)
            {
                return $"Soubor '{fileName}' neobsahuje XML element.";
            }

            // Local name and namespace URI must both match ordinally. Any prefix is accepted, but
            // a different namespace version is rejected.
            if (reader.LocalName != expectedRoot || reader.NamespaceURI != expectedNamespace)
            {
                return $"Soubor '{fileName}' není XML {sluzba}: očekáván kořen '{expectedRoot}' " +
                       $"v namespace '{expectedNamespace}'.";
            }
        }
        catch (Exception ex)
        {
            // XmlException from content that is malformed before or at the root ends up here.
            return $"Soubor '{fileName}' není platné XML: {ex.Message}";
        }

        return null;
    }

    private static string? ResolveXsd(string sluzba) =>
        sluzba.Equals("HOZ.v2", StringComparison.OrdinalIgnoreCase)
            ? HozXsd.Value
            : sluzba.Equals("PPPZ.v2", StringComparison.OrdinalIgnoreCase)
                ? PppzXsd.Value
                : null;

    private static string LoadEmbedded(string resourceName)
    {
        var assembly = typeof(PzpV2XmlValidator).Assembly;
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded XSD '{resourceName}' nebyl nalezen.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static string ReadHead(string filePath, int maxChars)
    {
        // The StreamReader picks the encoding from a BOM or uses UTF-8. The result holds at most
        // maxChars characters, and fewer for short files.
        using var reader = new StreamReader(filePath);
        var buffer = new char[maxChars];
        var read = reader.Read(buffer, 0, buffer.Length);
        return new string(buffer, 0, read);
    }

}
