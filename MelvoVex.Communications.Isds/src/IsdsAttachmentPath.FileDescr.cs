namespace MelvoVex.Communications.Isds;

public static partial class IsdsAttachmentPath
{
    /// <summary>
    /// Název přílohy pro <c>dmFileDescr</c>: exotické mezery → mezera, zakázané znaky → '_', ořez,
    /// prázdný název → název souboru z <paramref name="filePath"/>, nejvýše 255 znaků se zachovanou příponou.
    /// Opakované volání výsledek nemění.
    /// </summary>
    public static string SanitizeFileDescr(string? fileDescr, string? filePath = null)
    {
        var name = Clean(fileDescr);
        if (name.Length == 0 && !string.IsNullOrWhiteSpace(filePath))
            name = Clean(System.IO.Path.GetFileName(filePath.Trim().Trim('"')));
        if (name.Length <= MaxFileDescrLength) return name;

        var ext = System.IO.Path.GetExtension(name);
        if (ext.Length >= MaxFileDescrLength) ext = "";
        return name[..(MaxFileDescrLength - ext.Length)].TrimEnd() + ext;
    }

    private static string Clean(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (IsExoticWhitespace(chars[i])) chars[i] = ' ';
            else if (IsForbiddenFileNameChar(chars[i])) chars[i] = '_';
        }
        return new string(chars).Trim().TrimEnd('.');
    }

    /// <summary>Exotické mezery → obyčejná mezera; '?' (ztráta ANSI) zůstává jako zástupný znak.</summary>
    internal static string NormalizeForCompare(string name)
    {
        var chars = name.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
            if (IsExoticWhitespace(chars[i])) chars[i] = ' ';
        return new string(chars);
    }
}
