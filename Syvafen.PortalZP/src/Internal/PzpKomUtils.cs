/*
 * Shared helpers for Portal ZP communication. Two lookup tables map insurer codes to a gateway and
 * signing-certificate URL, and map service codes to display names. Both tables are keyed in upper
 * case, and every lookup upper-cases its argument, so lookups ignore case. The other helpers
 * encode strings for the requests: HTML escaping, base64, URL encoding, gzip plus base64, and an
 * ISO-8859-2 XML wrapper. Trace logging goes through Loguj. The VratPlatnou* methods index the
 * dictionaries directly, so callers should first check the code with the matching JePlatna*
 * method.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;

namespace Syvafen.PortalZP.Internal
{
    /// <summary>Kódy chyb podepisovací komponenty Signer.</summary>
    internal enum ERR_CODES : uint
    {
        /// <summary>
        /// Zero means success. The other codes are the numeric results that AceSigner returns and
        /// stores as its last error.
        /// </summary>
        E_OK = 0,
        E_NO_CERTIFICATE = 2,
        E_SIGN_FAILED = 3,
        E_BAD_SIGNATURE = 4,
        E_BAD_INPUT = 5,
        E_UNTRUSTED_SIGNER = 6
    }

    internal static class PzpKomUtils
    {
        internal enum CodePage : short { pzpCP_UTF8 = 0, pzpCP_CP1250 = 1 }

        internal enum SignerHashAlgorithm : short { pzpHA_SHA256 = 0, pzpHA_SHA1 = 1 }

        internal sealed record ZpInfo(string Name, string GateURL, string CertUrl);

        internal sealed record SluzbaInfo(string Name);

        /// <summary>
        /// Production and pilot endpoints. Only the PILOT and PILOT-PZP entries below use the pilot
        /// pair.
        /// </summary>
        private const string PortalGate = "https://www.portalzp.cz/kom_brana.phtml";
        private const string PortalCert = "https://www.portalzp.cz/portal_sign.pem";
        private const string PilotGate = "https://pilot.portalzp.cz/kom_brana.phtml";
        private const string PilotCert = "https://pilot.portalzp.cz/portal_sign.pem";

        /// <summary>Pojišťovny Portálu ZP (klíč = zkratka velkými písmeny).</summary>
        private static readonly Dictionary<string, ZpInfo> Pojistovny = new()
        {
            ["VOZP"] = new("VoZP ČR", PortalGate, PortalCert),
            ["CPZP"] = new("ČPZP", PortalGate, PortalCert),
            ["OZP"] = new("OZP", PortalGate, PortalCert),
            ["ZPS"] = new("ZP Škoda", PortalGate, PortalCert),
            ["RBP"] = new("RBP", PortalGate, PortalCert),
            ["PZP"] = new("ZP", PortalGate, PortalCert),
            ["PILOT"] = new("ZP (pilotní prostředí)", PilotGate, PilotCert),
            ["PILOT-PZP"] = new("ZP (pilotní prostředí)", PilotGate, PilotCert),
        };

        /// <summary>
        /// Keys are upper case, so a service given as "HOZ.v2" is found under "HOZ.V2" once
        /// upper-cased.
        /// </summary>
        private static readonly Dictionary<string, SluzbaInfo> Sluzby = new()
        {
            ["HOZ"] = new("Hromadné oznámení zaměstnavatele"),
            ["PPPZ"] = new("Přehled o platbě pojistného zaměstnavatele"),
            ["HOZ.V2"] = new("Hromadné oznámení zaměstnavatele (XML)"),
            ["PPPZ.V2"] = new("Přehled o platbě pojistného zaměstnavatele (XML)"),
            ["NOVY_CERT"] = new("registraci nového certifikátu"),
            ["AUTORIZACE"] = new("autorizaci"),
            ["SCHRANKA"] = new("schránku zpráv"),
        };

        internal static void Loguj(string text) => Trace.WriteLine($"[PortalZP] {text}");

        /// <summary>
        /// A null code throws NullReferenceException from ToUpperInvariant rather than returning
        /// false.
        /// </summary>
        internal static bool JePlatnaZP(string zp) => Pojistovny.ContainsKey(zp.ToUpperInvariant());

        internal static bool JePlatnaSluzba(string sluzba) => Sluzby.ContainsKey(sluzba.ToUpperInvariant());

        /// <summary>
        /// An unknown code throws KeyNotFoundException, which is why JePlatnaZP is checked first.
        /// </summary>
        internal static ZpInfo VratPlatnouZP(string zp) => Pojistovny[zp.ToUpperInvariant()];

        internal static SluzbaInfo VratPlatnouSluzbu(string sluzba) => Sluzby[sluzba.ToUpperInvariant()];

        /// <summary>
        /// The ampersand is replaced first so that the entities added by the later replacements are
        /// not escaped again. For example, "&lt;a&amp;b&gt;" becomes "&amp;lt;a&amp;amp;b&amp;gt;".
        /// A null input gives "".
        /// </summary>
        internal static string HtmlSpecialChars(string text) =>
            (text ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#039;");

        /// <summary>
        /// A null input is treated as "" and yields an empty base64 string.
        /// </summary>
        internal static string ConvertStringToBase64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));

        /// <summary>URL kódování hodnoty formuláře (včetně +, / a =).</summary>
        internal static string MyURIEncodeString(string text) => Uri.EscapeDataString(text);

        /// <summary>Sériové číslo bez oddělovačů, velkými písmeny.</summary>
        internal static string ModifySN(string sn) => sn.Replace(" ", "").Replace(":", "").ToUpperInvariant();

        /// <summary>Odstraní koncové nulové znaky z řetězce nativní komponenty.</summary>
        internal static string ClearZero(string text) => (text ?? "").TrimEnd('\0');

        /// <summary>Base64 XML dokumentu v kódování ISO-8859-2 s daným fragmentem jako kořenem.</summary>
        internal static string CreateB64Iso88592Xml(string fragment) =>
            Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-2").GetBytes($"<?xml version=\"1.0\" encoding=\"ISO-8859-2\"?>\r\n{fragment}"));

        /// <summary>gzip(UTF-8) v base64 pro request_compression=zip; "" při chybě.</summary>
        internal static string B64KomprimujString(string text)
        {
            try
            {
                // Disposing the GZipStream also closes this MemoryStream, but MemoryStream.ToArray
                // still works on a closed stream.
                using var output = new MemoryStream();
                // The gzip stream must be disposed before the buffer is read, because disposing
                // writes the final block and footer. Reading earlier would give truncated data.
                using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
                {
                    // A null text throws here and ends in the catch below, so it returns "".
                    var bytes = Encoding.UTF8.GetBytes(text);
                    gzip.Write(bytes, 0, bytes.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
            catch (Exception ex)
            {
                // Even empty text compresses to a non-empty gzip header, so "" can only mean
                // failure.
                Loguj($"Komprese selhala: {ex.Message}");
                return "";
            }
        }
    }
}
