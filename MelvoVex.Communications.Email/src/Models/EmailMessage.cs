/*
 * Describes an outgoing message. Its lists start empty rather than null, and its required parts
 * are checked in a fixed order.
 */
namespace MelvoVex.Communications.Email.Models;

public class EmailMessage
{
    public EmailAddress From { get; set; } = new();
    public List<EmailAddress> To { get; set; } = [];
    public List<EmailAddress> Cc { get; set; } = [];
    public List<EmailAddress> Bcc { get; set; } = [];
    public EmailAddress? ReplyTo { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string? BodyHtml { get; set; }
    public string? BodyText { get; set; }
    public List<EmailAttachment> Attachments { get; set; } = [];

    /// <summary>
    /// Returns only the first failing rule, in order: From address, To count, Subject, then both
    /// bodies. A message lacking both To and Subject reports only the To error. Cc, Bcc, ReplyTo
    /// and attachments are not checked.
    /// </summary>
    public (bool valid, string? error) Validate()
    {
        if (From == null || string.IsNullOrWhiteSpace(From.Address))
            return (false, "Odesílatel (From) je povinný.");
        if (To.Count == 0)
            return (false, "Alespoň jeden příjemce (To) je povinný.");
        if (string.IsNullOrWhiteSpace(Subject))
            return (false, "Předmět (Subject) je povinný.");
        if (string.IsNullOrWhiteSpace(BodyHtml) && string.IsNullOrWhiteSpace(BodyText))
            return (false, "Tělo zprávy (BodyHtml nebo BodyText) je povinné.");
        return (true, null);
    }
}
