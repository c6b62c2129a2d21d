/*
 * Builds this library's per-user data directory under local application data, and replaces files
 * by writing a uniquely named temporary file beside the target and then moving it over the target.
 */
using System.Text;

namespace MelvoVex.Communications.Cssz;

/// <summary>
/// Cesty a atomické zápisy sdíleného datového adresáře FA ČSSZ.
/// </summary>
public static class CsszDataPaths
{
    public static string UserDataDirectory()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VELRONIX software", "fcomm", "cssz");

    /// <summary>Atomický zápis souboru — write+move.</summary>
    public static void AtomicWrite(string path, byte[] contents)
    {
        var tmp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllBytes(tmp, contents);
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            // The cleanup runs on success or failure and only finds a leftover after a failed
            // write or move. Its own errors are swallowed so they don't replace the original
            // exception.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Text is encoded as UTF-8 without a byte order mark.
    /// </summary>
    public static void AtomicWrite(string path, string contents)
        => AtomicWrite(path, new UTF8Encoding(false).GetBytes(contents));
}
