using System;

namespace MelvoVex.Communications.Cssz.Certificates
{
    /// <summary>Stav šifrovacího certifikátu ČSSZ pro e-Podání API.</summary>
    public sealed class CsszCertStatus
    {
        /// <summary>Subject certifikátu</summary>
        public string? Subject      { get; set; }

        /// <summary>SHA-1 fingerprint (hex, bez oddělovačů)</summary>
        public string? Thumbprint   { get; set; }

        /// <summary>Platnost od</summary>
        public DateTime ValidFrom   { get; set; }

        /// <summary>Platnost do (expirace)</summary>
        public DateTime ValidTo     { get; set; }

        /// <summary>Kdy byl certifikát stažen</summary>
        public DateTime? DownloadedAt { get; set; }

        /// <summary>Je certifikát stále platný?</summary>
        public bool IsValid         { get; set; }

        /// <summary>Měl by být certifikát obnoven (platnost &lt; 90 dní)?</summary>
        public bool NeedsRefresh    { get; set; }

        /// <summary>Lokální cesta k souboru certifikátu</summary>
        public string? CachedPath   { get; set; }

        /// <summary>Lidsky čitelná zpráva o stavu</summary>
        public string? Message      { get; set; }
    }
}
