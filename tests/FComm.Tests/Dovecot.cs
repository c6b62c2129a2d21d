/*
 * Starts a dovecot IMAP server on a free loopback port and lets tests read the resulting maildir
 * straight from disk. Its configuration is generated into a fresh temp directory that holds a
 * single passwd-file user. The constructor writes the users file and the config, launches dovecot,
 * and blocks until the port accepts a TCP connection or 20 seconds pass. After that, Messages
 * reads message files under Root. Dispose kills the process tree but leaves the directory in
 * place.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace FComm.Tests;

/// <summary>Debian's dovecot-imapd on a loopback port, plain IMAP, one user with the SMTP stand-in's credentials.</summary>
public sealed class Dovecot : IDisposable
{
    public const string User = "odesilatel@firma.example";
    public const string Password = "tajne-heslo";
    private readonly Process _process;

    public string Root { get; }
    public int Port { get; }

    public Dovecot()
    {
        // Eight hex characters of a new GUID keep concurrent instances out of each other's
        // directories, e.g. fcomm-dovecot-3f2a9c1e.
        Root = Path.Combine(Path.GetTempPath(), "fcomm-dovecot-" + Guid.NewGuid().ToString("N")[..8]);
        foreach (var dir in new[] { Root, Path.Combine(Root, "mail") })
        {
            Directory.CreateDirectory(dir);
            // The mode set here lets dovecot's mail processes, which run under the uid and gid
            // from the userdb section, create maildirs beneath these directories.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(dir, (UnixFileMode)0x1FF);
        }
        // Binding to port 0 lets the OS choose a free port; the listener is stopped right away so
        // dovecot can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // Produces a line of the form user:{PLAIN}password; the doubled braces are escapes in the
        // interpolated string, so the file gets single braces.
        File.WriteAllText(Path.Combine(Root, "users"), $"{User}:{{PLAIN}}{Password}\n");
        var config = Path.Combine(Root, "dovecot.conf");
        File.WriteAllText(config, $$"""
            protocols = imap
            listen = 127.0.0.1
            base_dir = {{Root}}/run
            state_dir = {{Root}}/state
            log_path = {{Root}}/dovecot.log
            ssl = no
            disable_plaintext_auth = no
            auth_mechanisms = plain login
            first_valid_uid = 1
            mail_location = maildir:{{Root}}/mail/%u
            passdb {
              driver = passwd-file
              args = scheme=PLAIN username_format=%u {{Root}}/users
            }
            userdb {
              driver = static
              args = uid=65534 gid=65534 home={{Root}}/mail/%u
            }
            namespace inbox {
              inbox = yes
              separator = /
            }
            service imap-login {
              inet_listener imap {
                address = 127.0.0.1
                port = {{Port}}
              }
              inet_listener imaps {
                port = 0
              }
            }
            """);
        // -F keeps dovecot in the foreground as this Process, so Kill in Dispose reaches it; -c
        // points it at the generated config.
        _process = Process.Start(new ProcessStartInfo("dovecot", ["-F", "-c", config]) { UseShellExecute = false })!;
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            // Retries every 200 ms; once the 20-second deadline has passed, the exception filter
            // is false and the SocketException escapes the constructor instead of looping forever.
            try
            {
                // A successful connect proves the imap listener is bound; the client is disposed
                // at once.
                using var client = new TcpClient("127.0.0.1", Port);
                break;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>The messages in a folder of the user's maildir (Maildir++: ".Name").</summary>
    public IEnumerable<string> Messages(string folder)
    {
        // The user's maildir is named by the full address because mail_location uses %u, and
        // Maildir++ keeps subfolders as dot-prefixed directories inside it. Missing cur or new
        // directories are skipped, so a folder never written to yields an empty sequence.
        var dir = Path.Combine(Root, "mail", User, "." + folder);
        return new[] { "cur", "new" }.Select(d => Path.Combine(dir, d)).Where(Directory.Exists)
            .SelectMany(Directory.EnumerateFiles).Select(File.ReadAllText);
    }

    public void Dispose()
    {
        // InvalidOperationException is swallowed, so disposing after the process has exited does
        // not throw; Kill(true) also ends dovecot's child processes.
        try { _process.Kill(true); } catch (InvalidOperationException) { }
    }
}
