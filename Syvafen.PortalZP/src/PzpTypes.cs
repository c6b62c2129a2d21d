using System.Text;

namespace Syvafen.PortalZP
{
    /// <summary>Identifikace software odesílatele (atributy Sw* elementu Komunikace).</summary>
    public class SWInfoRec
    {
        public string Nazev { get; set; } = "";
        public string Verze { get; set; } = "";
        public string Vyrobce { get; set; } = "";
        public string Helpline { get; set; } = "";
    }

    public enum PzpAuthTyp
    {
        /// <summary>Pouze podpis certifikátem.</summary>
        PzpAuthPouzeCert,
        /// <summary>Přihlášení jménem a SMS kódem.</summary>
        SMS
    }

    public class PzpAuthRec
    {
        public PzpAuthTyp AuthTyp { get; set; }
        public string SmsLogin { get; set; } = "";
        public string SmsKod { get; set; } = "";
    }

    public enum PzpKomunikaceFormatOdpovedi
    {
        TEXT,
        HTML,
        XML
    }

    /// <summary>Surová data s kódováním, ve kterém je lze převést na text.</summary>
    public class PzpKomunikaceRawData
    {
        public byte[] Data { get; set; } = [];
        public Encoding Kodovani { get; set; } = Encoding.UTF8;
    }

    /// <summary>Jeden soubor odpovědi portálu (element Soubor).</summary>
    public class PzpKomunikaceOdpoved
    {
        public string NazevDat { get; set; } = "";
        public PzpKomunikaceRawData DataOdpovedi { get; set; } = new();
        public PzpKomunikaceFormatOdpovedi FormatOdpovedi { get; set; }
    }

    /// <summary>Výsledek komunikace: KodChyby "0" = úspěch, záporné kódy = chyba knihovny, jinak PZP_Chyba serveru.</summary>
    public struct PzpKomunikaceResult
    {
        public int IdPodani;
        public string KodChyby;
        public PzpKomunikaceOdpoved[] Odpoved;
        public string Varovani;
        public string DebugInterniVarovani;
        public PzpKomunikaceRawData DebugXmlVyzva;
        public PzpKomunikaceRawData DebugXmlOdpoved;
        public string PodpisCertSN;
        public string PodpisCertIDN;
    }

    /// <summary>Vstupní soubor předaný obsahem (base64) místo cesty.</summary>
    internal class PzpInputData
    {
        public string NazevSouboru { get; set; } = "";
        public string B64Obsah { get; set; } = "";
    }
}
