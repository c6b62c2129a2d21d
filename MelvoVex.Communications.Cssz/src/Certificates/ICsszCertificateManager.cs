using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace MelvoVex.Communications.Cssz.Certificates
{
    /// <summary>Správa šifrovacího certifikátu ČSSZ pro e-Podání API.</summary>
    public interface ICsszCertificateManager
    {
        /// <summary>Vrací platný šifrovací certifikát ČSSZ.</summary>
        Task<X509Certificate2> GetEncryptionCertAsync(CancellationToken ct = default);

        /// <summary>Vrací stav uloženého certifikátu.</summary>
        Task<CsszCertStatus> GetStatusAsync(CancellationToken ct = default);

        /// <summary>Stáhne a uloží nový šifrovací certifikát.</summary>
        Task<CsszCertStatus> RefreshAsync(CancellationToken ct = default);
    }
}
