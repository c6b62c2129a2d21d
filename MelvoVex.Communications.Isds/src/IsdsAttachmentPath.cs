/*
 * Turns a user-supplied attachment path into one that can be opened from disk, and builds Czech
 * error texts when it cannot. ToOpenablePath makes the path absolute and adds the extended-length
 * prefix once it reaches 260 characters. TryResolveExistingFile first tests the path as given and
 * in that form, then scans the parent folder for exactly one file whose name matches, with '?'
 * standing for any character.
 */
namespace MelvoVex.Communications.Isds;

/// <summary>
/// Cesta k příloze pro ISDS SOAP.
/// </summary>
public static partial class IsdsAttachmentPath
{
    /// <summary>Limit ISDS pro <c>dmFileDescr</c>.</summary>
    public const int MaxFileDescrLength = 255;

    /// <summary>
    /// Paths of this length or longer get the extended-length prefix in ToOpenablePath; 259
    /// characters stay as they are.
    /// </summary>
    private const int MaxPathLength = 260;

    /// <summary>
    /// Krátká věta, proč nepomohlo kopírovat název z Průzkumníka — problém je reálný soubor na disku,
    /// ne literál v textovém poli.
    /// </summary>
    public const string UnreadableAttachmentHint =
        "Pokud přílohu ve formuláři vidíte, soubor se přesto nepodařilo načíst z disku. " +
        "Častá příčina: speciální (nezlomitelné) mezery v názvu – typicky u data „17. 7. 2026“ z telefonu nebo skeneru. " +
        "Přejmenujte soubor (obyčejné mezery) a přidejte přílohu znovu.";

    /// <summary>
    /// Normalizuje cestu na formát, který Windows API přijme (včetně dlouhých cest přes 260 znaků).
    /// </summary>
    public static string ToOpenablePath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Blanks are trimmed before quotes, so a quoted path loses its quotes, but blanks inside
        // the quotes remain.
        path = path.Trim().Trim('"');
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) return path;

        string full;
        try
        {
            full = System.IO.Path.GetFullPath(path);
        }
        catch (PathTooLongException)
        {
            // Fallback without normalization: a rooted path is kept as is and a relative one is
            // joined to the current directory, so '..' segments stay in.
            full = System.IO.Path.IsPathRooted(path)
                ? path
                : System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), path);
        }
        catch (ArgumentException)
        {
            full = path;
        }

        // UNC paths need the UNC form of the prefix: a 300-character \\server\share\... becomes
        // \\?\UNC\server\share\..., dropping the two leading backslashes.
        if (full.StartsWith(@"\\", StringComparison.Ordinal) && !full.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            if (full.Length >= MaxPathLength)
                return @"\\?\UNC\" + full[2..];
            return full;
        }

        // Local example: a 270-character C:\... path becomes \\?\C:\...; shorter paths are
        // returned as GetFullPath produced them.
        if (full.Length >= MaxPathLength)
            return @"\\?\" + full;

        return full;
    }

    /// <summary>
    /// Vrací cestu k existujícímu souboru (i s extended-length prefixem).
    /// </summary>
    public static bool TryResolveExistingFile(string path, out string resolvedPath, out string errorMessage)
    {
        resolvedPath = "";
        errorMessage = "";
        // Checked without the surrounding blanks and quotes, which are trimmed off below.
        if (string.IsNullOrWhiteSpace(path?.Trim().Trim('"')))
        {
            errorMessage = "Cesta k příloze je prázdná. " + UnreadableAttachmentHint;
            return false;
        }

        path = path.Trim().Trim('"');
        // The trimmed path is tried before its normalized form, and the first one that exists is
        // returned unchanged, so the result may be relative or unprefixed.
        foreach (var candidate in new[] { path, ToOpenablePath(path) })
        {
            try
            {
                if (System.IO.File.Exists(candidate))
                {
                    resolvedPath = candidate;
                    return true;
                }
            }
            catch
            {
                /* zkus další kandidát */
            }
        }

        string? dir;
        string? name;
        try
        {
            dir = System.IO.Path.GetDirectoryName(path);
            name = System.IO.Path.GetFileName(path);
        }
        catch (Exception)
        {
            errorMessage = FormatUnreadableError(path);
            return false;
        }

        // The folder scan needs both an existing folder and a file name; a bare name such as
        // "a.pdf" has no directory and fails here.
        if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(name) || !System.IO.Directory.Exists(dir))
        {
            errorMessage = FormatUnreadableError(path);
            return false;
        }

        var matches = new System.Collections.Generic.List<string>();
        try
        {
            // Only the folder's own files are scanned, not subfolders.
            foreach (var file in System.IO.Directory.EnumerateFiles(dir))
            {
                if (NamesMatchAllowingAnsiCorruption(name, System.IO.Path.GetFileName(file)))
                    matches.Add(file);
            }
        }
        catch (Exception ex)
        {
            errorMessage = $"Nelze prohledat složku přílohy: {ex.Message}. {UnreadableAttachmentHint}";
            return false;
        }

        // Exactly one match is accepted, in openable form; two or more are reported as ambiguous
        // rather than picking one.
        if (matches.Count == 1)
        {
            resolvedPath = ToOpenablePath(matches[0]);
            return true;
        }

        if (matches.Count > 1)
        {
            errorMessage =
                $"Příloha „{name}“ odpovídá více souborům ve složce ({matches.Count}). " +
                "Přejmenujte soubor na jednoznačný název bez speciálních mezer a přidejte znovu.";
            return false;
        }

        errorMessage = FormatUnreadableError(path);
        return false;
    }

    public static string FormatUnreadableError(string path)
    {
        var name = "";
        try
        {
            name = System.IO.Path.GetFileName(path);
        }
        catch { }

        // When no file name can be taken, for example from a path ending in a separator, the whole
        // path goes into the message.
        if (string.IsNullOrEmpty(name)) name = path;
        return $"Soubor přílohy nelze otevřít: {name}. {UnreadableAttachmentHint}";
    }

    /// <summary>
    /// True for control characters below the space and for the nine listed characters.
    /// </summary>
    public static bool IsForbiddenFileNameChar(char ch) =>
        ch < ' ' || ch is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|';

    internal static bool IsExoticWhitespace(char ch) => ch is
        '\u00A0' or '\u2007' or '\u2008' or '\u2009' or '\u200A' or
        '\u202F' or '\u2060' or '\uFEFF';

    /// <summary>
    /// Porovná požadovaný název s názvem na disku; znak <c>?</c> (ztráta ANSI) smí odpovídat libovolnému znaku.
    /// </summary>
    internal static bool NamesMatchAllowingAnsiCorruption(string requested, string actual)
    {
        // Only '?' in the requested name acts as a wildcard; a '?' in the disk name is compared
        // literally.
        var a = NormalizeForCompare(requested);
        var b = NormalizeForCompare(actual);
        if (a.IndexOf('?') < 0)
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        // With a wildcard, positions must line up one to one: for names the normalization leaves
        // unchanged, "a?b.pdf" matches "axb.pdf" but not "ab.pdf".
        if (a.Length != b.Length) return false;
        for (var i = 0; i < a.Length; i++)
        {
            if (a[i] == '?') continue;
            if (char.ToLowerInvariant(a[i]) != char.ToLowerInvariant(b[i]))
                return false;
        }
        return true;
    }
}
