using System.Text;

namespace MelvoVex.Communications.Common;

/// <summary>
/// Pomocna trida pro konverzi znakovych sad.
/// Legacy systemy pouzivaji Windows-1250 (Latin2).
/// </summary>
public static class EncodingHelper
{
    private static readonly Encoding Win1250;

    static EncodingHelper()
    {
        // Code page 1250 is not built into .NET (Core); the provider must be registered before
        // GetEncoding, or GetEncoding(1250) throws.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Win1250 = Encoding.GetEncoding(1250);
    }

    /// <summary>Dekoduje byty z Windows-1250 do string</summary>
    public static string FromWin1250(byte[] data)
    {
        return Win1250.GetString(data);
    }

    /// <summary>Zakoduje string do bytu Windows-1250</summary>
    public static byte[] ToWin1250(string text)
    {
        return Win1250.GetBytes(text);
    }

    /// <summary>Konvertuje Win1250 string na UTF-8</summary>
    public static string Win1250ToUtf8(string win1250Text)
    {
        // Re-encodes the text as Win1250 bytes and reads them back as UTF-8, so it only recovers
        // text that was UTF-8 bytes wrongly decoded as Win1250.
        var bytes = Win1250.GetBytes(win1250Text);
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>Konvertuje UTF-8 string na Win1250</summary>
    public static string Utf8ToWin1250(string utf8Text)
    {
        // Inverse of Win1250ToUtf8: UTF-8 bytes are read as Win1250 characters, so non-ASCII text
        // changes form.
        var bytes = Encoding.UTF8.GetBytes(utf8Text);
        return Win1250.GetString(bytes);
    }
}
