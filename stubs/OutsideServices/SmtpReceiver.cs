// Stand-in for the mail servers FComm sends through: a small SMTP receiver on 127.0.0.1
// (EHLO, AUTH PLAIN/LOGIN/XOAUTH2, MAIL, RCPT, DATA, RSET, NOOP, QUIT). Users come from data.json
// ("smtpUsers"); XOAUTH2 accepts access tokens that the sign-in stand-in issued. Without AUTH it
// takes mail only for its own domains ("smtpLocalDomains"), as a receiving mail server does. Each message is
// stored as FOLDER/mail/NNN.eml with a NNN.json envelope beside it.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace OutsideServices;

public sealed class SmtpReceiver(string folder, Func<string, string, bool> checkPassword, Func<string, string, bool> checkToken, ISet<string> localDomains)
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private int _count;

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        Directory.CreateDirectory(Path.Combine(folder, "mail"));
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                _ = Task.Run(() => SessionAsync(client));
            }
        });
    }

    private async Task SessionAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.Latin1);
        var writer = new StreamWriter(stream, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
        string? user = null, authMethod = null, from = null;
        var to = new List<string>();

        await writer.WriteLineAsync("220 outside-services ESMTP");
        while (await reader.ReadLineAsync() is { } line)
        {
            var verb = line.Split(' ')[0].ToUpperInvariant();
            var arg = line.Length > verb.Length ? line[(verb.Length + 1)..] : "";
            switch (verb)
            {
                case "EHLO":
                case "HELO":
                    // HELO gets the same multi-line reply as EHLO, extensions included. A standard
                    // SMTP server answers HELO with a single 250 line and lists extensions only
                    // after EHLO.
                    await writer.WriteLineAsync("250-outside-services");
                    await writer.WriteLineAsync("250-8BITMIME");
                    await writer.WriteLineAsync("250 AUTH PLAIN LOGIN XOAUTH2");
                    break;
                // AUTH runs again even after a successful one, and a failed retry drops the
                // signed-in user. A standard SMTP server refuses any AUTH after a successful one
                // with 503.
                case "AUTH":
                    (user, authMethod) = await AuthAsync(arg, reader, writer);
                    break;
                case "MAIL":
                    from = Address(arg);
                    to.Clear();
                    await writer.WriteLineAsync("250 OK");
                    break;
                case "RCPT":
                    if (from is null) { await writer.WriteLineAsync("503 MAIL first"); break; }
                    var recipient = Address(arg);
                    if (user is null && !localDomains.Contains(recipient[(recipient.IndexOf('@') + 1)..]))
                    {
                        await writer.WriteLineAsync("550 Relaying denied, authentication required");
                        break;
                    }
                    to.Add(recipient);
                    await writer.WriteLineAsync("250 OK");
                    break;
                case "DATA":
                    if (to.Count == 0) { await writer.WriteLineAsync("503 RCPT first"); break; }
                    await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                    var message = new StringBuilder();
                    while (await reader.ReadLineAsync() is { } dataLine && dataLine != ".")
                        message.Append(dataLine.StartsWith("..") ? dataLine[1..] : dataLine).Append("\r\n");
                    var n = Interlocked.Increment(ref _count);
                    var name = Path.Combine(folder, "mail", n.ToString("D3"));
                    await File.WriteAllTextAsync(name + ".eml", message.ToString(), Encoding.Latin1);
                    await File.WriteAllTextAsync(name + ".json", JsonSerializer.Serialize(new { user, authMethod, from, to }));
                    await writer.WriteLineAsync($"250 OK queued as {n}");
                    from = null;
                    break;
                case "RSET":
                    from = null;
                    to.Clear();
                    await writer.WriteLineAsync("250 OK");
                    break;
                case "NOOP":
                    await writer.WriteLineAsync("250 OK");
                    break;
                case "QUIT":
                    await writer.WriteLineAsync("221 Bye");
                    return;
                default:
                    await writer.WriteLineAsync("502 Command not implemented");
                    break;
            }
        }
    }

    private async Task<(string? User, string? Method)> AuthAsync(string arg, StreamReader reader, StreamWriter writer)
    {
        var parts = arg.Split(' ', 2);
        var method = parts[0].ToUpperInvariant();
        async Task<string> Next(string prompt)
        {
            await writer.WriteLineAsync("334 " + prompt);
            return await reader.ReadLineAsync() ?? "";
        }
        string Decode(string b64) => Encoding.UTF8.GetString(Convert.FromBase64String(b64.Trim()));

        string? user = null;
        bool ok;
        switch (method)
        {
            case "PLAIN":
            {
                var fields = Decode(parts.Length > 1 ? parts[1] : await Next("")).Split('\0');
                user = fields.Length == 3 ? fields[1] : null;
                ok = user is not null && checkPassword(user, fields[2]);
                break;
            }
            case "LOGIN":
            {
                user = Decode(parts.Length > 1 ? parts[1] : await Next(Convert.ToBase64String("Username:"u8.ToArray())));
                var password = Decode(await Next(Convert.ToBase64String("Password:"u8.ToArray())));
                ok = checkPassword(user, password);
                break;
            }
            case "XOAUTH2":
            {
                // user=<address>^Aauth=Bearer <token>^A^A
                var fields = Decode(parts.Length > 1 ? parts[1] : await Next("")).Split('\u0001');
                user = fields.FirstOrDefault(f => f.StartsWith("user="))?[5..];
                var token = fields.FirstOrDefault(f => f.StartsWith("auth=Bearer "))?[12..];
                ok = user is not null && token is not null && checkToken(user, token);
                break;
            }
            default:
                await writer.WriteLineAsync("504 Unrecognized authentication type");
                return (null, null);
        }
        await writer.WriteLineAsync(ok ? "235 Authentication successful" : "535 Authentication failed");
        return ok ? (user, method) : (null, null);
    }

    private static string Address(string arg)
    {
        var start = arg.IndexOf('<');
        var end = arg.IndexOf('>');
        return start >= 0 && end > start ? arg[(start + 1)..end] : arg[(arg.IndexOf(':') + 1)..].Trim();
    }
}
