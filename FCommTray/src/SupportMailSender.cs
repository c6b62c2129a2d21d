using System.Net.Mail;
using FComm.Session;

namespace FCommTray;

/// <summary>
/// Odeslání diagnostického balíčku podpoře e-mailem (SMTP). Server a port jsou ve FComm.ini:
/// [Support] SmtpHost, SmtpPort (výchozí 25).
/// </summary>
public static class SupportMailSender
{
    /// <summary>Odešle zprávu s přílohou; při chybě vyhodí výjimku (volající zobrazí její text).</summary>
    public static async Task SendMailAsync(string from, string to, string subject, string body,
        string attachmentName, byte[] attachmentBytes, string replyTo)
    {
        var host = FCommInstance.ReadIniString(FCommInstance.MachineConfigIniPath, "Support", "SmtpHost", "").Trim();
        if (host.Length == 0)
            throw new InvalidOperationException($"Ve FComm.ini ({FCommInstance.MachineConfigIniPath}) chybí [Support] SmtpHost.");
        if (!int.TryParse(FCommInstance.ReadIniString(FCommInstance.MachineConfigIniPath, "Support", "SmtpPort", "25").Trim(), out var port))
            port = 25;

        using var message = new MailMessage(from, to, subject, body);
        message.ReplyToList.Add(replyTo);
        message.Attachments.Add(new Attachment(new MemoryStream(attachmentBytes), attachmentName, "application/zip"));
        using var client = new SmtpClient(host, port) { DeliveryMethod = SmtpDeliveryMethod.Network };
        await client.SendMailAsync(message).ConfigureAwait(true);
    }
}
