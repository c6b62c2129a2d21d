using MelvoVex.Communications.Common;
using MelvoVex.Communications.Email.Models;

namespace MelvoVex.Communications.Email;

/// <summary>
/// Služba e-mailu: odešle zprávu kanálem podle <see cref="SmtpConfig.AuthType"/> (SMTP, Gmail API, MAPI).
/// </summary>
public interface IEmailService
{
    Task<ServiceResult<EmailResult>> SendAsync(EmailSendRequest request, CancellationToken ct = default);
}
