/*
 * Hands a message to the system's default mail client through the Unicode MAPI call, so the client
 * sends it and keeps the Sent copy. `SendAsync` validates the request and then writes any
 * byte-content attachments to a per-call temporary folder. It runs the native call on a dedicated
 * STA thread and deletes that folder in `finally`, whatever the outcome. `SendMail` copies
 * recipients, originator and file descriptors into unmanaged memory and frees them after the call.
 * The cancellation token is checked only once, before attachments are prepared, so a native call
 * already in progress is not interrupted.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using MelvoVex.Communications.Common;
using MelvoVex.Communications.Email.Models;
using Microsoft.Extensions.Logging;

namespace MelvoVex.Communications.Email.Senders;

/// <summary>
/// Odesílání e-mailu přes MAPI výchozímu poštovnímu klientovi (Outlook, Thunderbird...).
/// Kopii do Odeslané ukládá klient. Pouze Windows.
/// </summary>
public class MapiEmailSender
{
    private readonly ILogger<MapiEmailSender> _logger;

    /// <summary>
    /// Konstruktor odesílatele MAPI.
    /// </summary>
    /// <param name="logger">Logger.</param>
    public MapiEmailSender(ILogger<MapiEmailSender> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Odešle e-mail přes MAPI.
    /// </summary>
    /// <param name="request">Požadavek na odeslání.</param>
    /// <param name="ct">Token pro zrušení.</param>
    /// <returns>Výsledek odeslání.</returns>
    public async Task<ServiceResult<EmailResult>> SendAsync(
        EmailSendRequest request,
        CancellationToken ct = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            return ServiceResult<EmailResult>.Fail(
                "Odesílání přes MAPI je dostupné pouze ve Windows.");
        }

        var (valid, message) = request.Message.Validate();
        if (!valid)
        {
            return ServiceResult<EmailResult>.Fail(message!);
        }

        // A missing MAPI section falls back to a default `MapiConfig`, whatever its `ShowDialog`
        // and `LogonUi` defaults are.
        var mapi = request.Mapi ?? new MapiConfig();
        // The "N" format gives 32 hex digits with no dashes, so concurrent sends get separate
        // folders. Nothing is created on disk yet.
        var tempDir = Path.Combine(Path.GetTempPath(), "fcomm-mapi-" + Guid.NewGuid().ToString("N"));

        try
        {
            ct.ThrowIfCancellationRequested();

            var attachments = PrepareAttachments(request.Message.Attachments, tempDir);

            // Exceptions from the native call, including a DLL or entry point that cannot be
            // loaded, are rethrown here by the await and reach the catches below.
            var code = await RunStaAsync(() => SendMail(request.Message, mapi, attachments));

            // User cancellation in the client dialog gets its own error code, distinct from the
            // numeric codes below.
            if (code == MapiNative.UserAbort)
            {
                return ServiceResult<EmailResult>.Fail(MapiNative.FormatError(code), "MAPI_USER_ABORT");
            }

            if (code != MapiNative.Success)
            {
                _logger.LogError("MAPI odeslání selhalo (kód {Code}): {Error}",
                    code, MapiNative.FormatError(code));
                // The second argument carries the raw code; for example, 2 becomes "MAPI_2".
                return ServiceResult<EmailResult>.Fail(MapiNative.FormatError(code), $"MAPI_{code}");
            }

            var senderType = mapi.ShowDialog ? "MAPI+Dialog" : "MAPI";

            // The client returns no message id, so `MessageId` stays null. `ImapSaved` is true
            // because the client, not this code, keeps the Sent copy.
            return ServiceResult<EmailResult>.Ok(
                new EmailResult
                {
                    MessageId = null,
                    ImapSaved = true,
                    ImapFolderName = null,
                    SenderType = senderType
                },
                "Zpráva předána poštovnímu klientovi (MAPI). Kopie do Odeslané ukládá klient.");
        }
        catch (DllNotFoundException)
        {
            return ServiceResult<EmailResult>.Fail(
                "Knihovna mapi32.dll nebyla nalezena. Nainstalujte poštovního klienta s podporou MAPI (např. Microsoft Outlook).");
        }
        catch (EntryPointNotFoundException)
        {
            return ServiceResult<EmailResult>.Fail(
                "Poštovní klient nepodporuje Unicode MAPI (MAPISendMailW). Aktualizujte Outlook nebo použijte SMTP.");
        }
        catch (OperationCanceledException)
        {
            return ServiceResult<EmailResult>.Fail("Odesílání přes MAPI bylo zrušeno.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "MAPI odeslání selhalo");
            return ServiceResult<EmailResult>.Fail("Chyba při odesílání přes MAPI: " + ex.Message);
        }
        finally
        {
            // Deletion runs on every path that reaches the try, including failures. The early
            // returns above it never created the folder.
            CleanupTemp(tempDir);
        }
    }

    /// <summary>
    /// Builds the native MAPIMessage and calls MAPISendMailW with no session and no parent window,
    /// returning the raw MAPI status code. All unmanaged memory is freed in `finally` after the
    /// call returns, because the client reads it during the call.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static uint SendMail(
        EmailMessage msg,
        MapiConfig mapi,
        IReadOnlyList<(string Path, string FileName)> attachments)
    {
        var recips = BuildRecipients(msg);
        var files = BuildFiles(attachments);
        var originator = BuildOriginator(msg.From);

        // An empty array gives IntPtr.Zero, which goes out together with a count of zero.
        var recipsPtr = MapiNative.AllocArray(recips);
        var filesPtr = MapiNative.AllocArray(files);
        var originatorPtr = IntPtr.Zero;
        try
        {
            if (originator.HasValue)
            {
                // The originator is a single struct passed by pointer, so it gets its own
                // allocation. Without a sender address it stays IntPtr.Zero.
                originatorPtr = Marshal.AllocHGlobal(Marshal.SizeOf<MapiNative.MapiRecipDesc>());
                Marshal.StructureToPtr(originator.Value, originatorPtr, false);
            }

            // With HTML present, the HTML goes into `NoteText` with both body flags (0x00030000)
            // and the plain-text body is not sent. Otherwise the plain text is sent with flags 0.
            var isHtml = !string.IsNullOrEmpty(msg.BodyHtml);

            var message = new MapiNative.MapiMessage
            {
                Subject = msg.Subject,
                NoteText = isHtml ? msg.BodyHtml : msg.BodyText,
                MessageType = "IPM.Note",
                Flags = isHtml
                    ? MapiNative.NativeBodyHtml | MapiNative.NativeBody
                    : 0,
                Originator = originatorPtr,
                RecipCount = recips.Length,
                Recips = recipsPtr,
                FileCount = files.Length,
                Files = filesPtr,
            };

            // For example, `ShowDialog` and `LogonUi` both set give 0x9.
            uint flags = 0;
            if (mapi.ShowDialog)
            {
                flags |= MapiNative.MapiDialog;
            }
            if (mapi.LogonUi)
            {
                flags |= MapiNative.MapiLogonUi;
            }

            return MapiNative.MAPISendMailW(IntPtr.Zero, IntPtr.Zero, ref message, flags, 0);
        }
        finally
        {
            MapiNative.FreeArray<MapiNative.MapiRecipDesc>(recipsPtr, recips.Length);
            MapiNative.FreeArray<MapiNative.MapiFileDesc>(filesPtr, files.Length);
            if (originatorPtr != IntPtr.Zero)
            {
                // DestroyStructure frees the unmanaged copies of the strings that StructureToPtr
                // made. FreeHGlobal then frees the block itself.
                Marshal.DestroyStructure<MapiNative.MapiRecipDesc>(originatorPtr);
                Marshal.FreeHGlobal(originatorPtr);
            }
        }
    }

    /// <summary>
    /// Recipients are laid out To, then Cc, then Bcc. Blank addresses are dropped, so the resulting
    /// length can be smaller than the capacity.
    /// </summary>
    private static MapiNative.MapiRecipDesc[] BuildRecipients(EmailMessage msg)
    {
        var list = new List<MapiNative.MapiRecipDesc>(msg.To.Count + msg.Cc.Count + msg.Bcc.Count);
        AddRecips(list, msg.To, MapiNative.RecipTo);
        AddRecips(list, msg.Cc, MapiNative.RecipCc);
        AddRecips(list, msg.Bcc, MapiNative.RecipBcc);
        return list.ToArray();
    }

    private static void AddRecips(
        List<MapiNative.MapiRecipDesc> list,
        List<EmailAddress> addresses,
        int recipClass)
    {
        foreach (var a in addresses)
        {
            if (string.IsNullOrWhiteSpace(a.Address))
            {
                continue;
            }

            list.Add(new MapiNative.MapiRecipDesc
            {
                RecipClass = recipClass,
                Name = string.IsNullOrWhiteSpace(a.DisplayName) ? a.Address : a.DisplayName!,
                Address = "SMTP:" + a.Address.Trim(),
            });
        }
    }

    /// <summary>
    /// Returns null when there is no usable sender address. The message then goes out with a zero
    /// originator pointer.
    /// </summary>
    private static MapiNative.MapiRecipDesc? BuildOriginator(EmailAddress? from)
    {
        if (from == null || string.IsNullOrWhiteSpace(from.Address))
        {
            return null;
        }

        return new MapiNative.MapiRecipDesc
        {
            RecipClass = MapiNative.RecipOrig,
            Name = string.IsNullOrWhiteSpace(from.DisplayName) ? from.Address : from.DisplayName!,
            Address = "SMTP:" + from.Address.Trim(),
        };
    }

    private static MapiNative.MapiFileDesc[] BuildFiles(IReadOnlyList<(string Path, string FileName)> attachments)
    {
        if (attachments.Count == 0)
        {
            return Array.Empty<MapiNative.MapiFileDesc>();
        }

        var files = new MapiNative.MapiFileDesc[attachments.Count];
        for (var i = 0; i < attachments.Count; i++)
        {
            // Position -1 leaves the placement of the attachment in the body to the client.
            files[i] = new MapiNative.MapiFileDesc
            {
                Position = -1,
                PathName = attachments[i].Path,
                FileName = attachments[i].FileName,
            };
        }

        return files;
    }

    /// <summary>
    /// Připraví soubory příloh pro MAPI: přílohu zadanou bajty (ContentBase64) nejdříve zapíše
    /// do dočasného adresáře.
    /// </summary>
    private static List<(string Path, string FileName)> PrepareAttachments(
        List<EmailAttachment> attachments,
        string tempDir)
    {
        // Each entry pairs a full path the client can open with the name shown for the attachment.
        // A missing file aborts the whole send through the caller's general catch.
        var result = new List<(string, string)>(attachments.Count);
        foreach (var a in attachments)
        {
            if (!string.IsNullOrEmpty(a.FilePath))
            {
                if (!File.Exists(a.FilePath))
                {
                    throw new FileNotFoundException("Soubor přílohy nenalezen: " + a.FilePath);
                }

                var name = string.IsNullOrWhiteSpace(a.Filename)
                    ? Path.GetFileName(a.FilePath)
                    : a.Filename;
                // Relative paths are resolved against the current directory here, so the client
                // receives an absolute path.
                result.Add((Path.GetFullPath(a.FilePath), name));
                continue;
            }

            if (!string.IsNullOrEmpty(a.ContentBase64))
            {
                // The temporary folder is created only when byte content has to be written; each
                // attachment gets its own numbered subfolder, so two with the same name do not
                // overwrite each other.
                var attachmentDir = Path.Combine(tempDir, result.Count.ToString());
                Directory.CreateDirectory(attachmentDir);
                var safeName = SanitizeFileName(
                    string.IsNullOrWhiteSpace(a.Filename) ? "priloha.bin" : a.Filename);
                var path = Path.Combine(attachmentDir, safeName);
                // Invalid base64 throws a FormatException, which fails the send. Any files already
                // written are removed by the caller's cleanup.
                File.WriteAllBytes(path, Convert.FromBase64String(a.ContentBase64));
                result.Add((path, safeName));
            }
        }

        return result;
    }

    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Every character invalid in a file name becomes '_'. For example, "a:b?.txt" becomes
        // "a_b_.txt" on Windows. `GetFileName` then drops any remaining directory part.
        var cleaned = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return string.IsNullOrWhiteSpace(cleaned) ? "priloha.bin" : Path.GetFileName(cleaned);
    }

    private static void CleanupTemp(string tempDir)
    {
        // A failure to delete is ignored, so cleanup never replaces the result of the send.
        try
        {
            if (Directory.Exists(tempDir))
            {
                Directory.Delete(tempDir, recursive: true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Spustí akci na vlákně s ApartmentState = STA (požadavek COM/MAPI) a vrátí její výsledek.
    /// </summary>
    private static Task<T> RunStaAsync<T>(Func<T> action)
    {
        // RunContinuationsAsynchronously keeps the caller's continuation off the MAPI thread,
        // which may stay blocked while the client dialog is open.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                tcs.TrySetResult(action());
            }
            catch (Exception ex)
            {
                // The exception is stored in the task and rethrown at the caller's await.
                tcs.TrySetException(ex);
            }
        });
        // The apartment state must be set before `Start`; thread-pool threads are MTA.
        thread.SetApartmentState(ApartmentState.STA);
        // A background thread does not keep the process alive if a client dialog is never closed.
        thread.IsBackground = true;
        thread.Name = "MAPI-Send";
        thread.Start();
        return tcs.Task;
    }
}

/// <summary>
/// P/Invoke pro poštovního klienta (mapi32.dll). Definuje pouze minimální podmnožinu potřebnou pro odeslání
/// zprávy s příjemci a přílohami (MAPIMessage/MAPIRecipDesc/MAPIFileDesc). Používá Unicode variantu
/// (MAPISendMailW).
/// </summary>
internal static class MapiNative
{
    public const uint Success = 0u;

    /// <summary>
    /// Odesílání zrušil uživatel v dialogu.
    /// </summary>
    public const uint UserAbort = 1u;

    /// <summary>
    /// Zobrazit přihlašovací dialog MAPI profilu.
    /// </summary>
    public const uint MapiLogonUi = 0x00000001u;

    /// <summary>
    /// Otevřít dialog odesílání poštovního klienta s připravenou zprávou.
    /// </summary>
    public const uint MapiDialog = 0x00000008u;

    /// <summary>
    /// Typ: odesílatel zprávy (originator).
    /// </summary>
    public const int RecipOrig = 0;

    /// <summary>
    /// Typ: primární příjemce (To).
    /// </summary>
    public const int RecipTo = 1;

    /// <summary>
    /// Typ: kopie (Cc).
    /// </summary>
    public const int RecipCc = 2;

    /// <summary>
    /// Typ: skrytá kopie (Bcc).
    /// </summary>
    public const int RecipBcc = 3;

    /// <summary>
    /// Příznak nativního těla zprávy.
    /// </summary>
    public const int NativeBody = 0x00010000;

    /// <summary>
    /// Tělo zprávy odesláno jako HTML.
    /// </summary>
    public const int NativeBodyHtml = 0x00020000;

    /// <summary>
    /// The field order and types must match the native MAPIFileDescW layout, because the structs
    /// are copied byte-for-byte into unmanaged memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MapiFileDesc
    {
        public int Reserved;
        public int Flags;

        /// <summary>
        /// Pozice přílohy ve zprávě; -1, pokud není specifikováno.
        /// </summary>
        public int Position;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string PathName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string FileName;

        public IntPtr FileType;
    }

    /// <summary>
    /// Passed by ref to MAPISendMailW. Its string fields are marshalled only for the duration of
    /// the call, and the unset date and conversation fields go as null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MapiMessage
    {
        public int Reserved;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string Subject;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string NoteText;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string MessageType;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string DateReceived;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string ConversationId;

        public int Flags;

        /// <summary>
        /// Odesílatel (buď MapiRecipDesc*, nebo IntPtr.Zero).
        /// </summary>
        public IntPtr Originator;

        public int RecipCount;
        public IntPtr Recips;
        public int FileCount;
        public IntPtr Files;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MapiRecipDesc
    {
        public int Reserved;
        public int RecipClass;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string Name;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string Address;

        /// <summary>
        /// Left at zero and IntPtr.Zero, so the client resolves the recipient from `Address` rather
        /// than from an entry id.
        /// </summary>
        public int EidSize;
        public IntPtr EntryId;
    }

    /// <summary>
    /// ExactSpelling makes the runtime look for this exact export only. A client without it raises
    /// the EntryPointNotFoundException handled in `SendAsync`.
    /// </summary>
    [DllImport("mapi32.dll", EntryPoint = "MAPISendMailW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern uint MAPISendMailW(
        IntPtr session,
        IntPtr uiParam,
        ref MapiMessage message,
        uint flags,
        uint reserved);

    /// <summary>
    /// Textový popis kódu chyby MAPI pro uživatele.
    /// </summary>
    public static string FormatError(uint code) => code switch
    {
        Success => "Úspěch.",
        UserAbort => "Odeslání bylo zrušeno uživatelem.",
        2 => "Obecná chyba MAPI (MAPI_E_FAILURE). Zkontrolujte, zda je nainstalovaný poštovní klient (Outlook).",
        3 => "Přihlášení k poštovnímu profilu selhalo (MAPI_E_LOGIN_FAILURE).",
        4 => "Nedostatek místa na disku.",
        5 => "Nedostatek paměti.",
        6 => "Přístup odepřen (MAPI_E_ACCESS_DENIED).",
        8 => "Příliš mnoho MAPI relací.",
        9 => "Příliš mnoho příloh.",
        10 => "Příliš mnoho příjemců.",
        11 => "Příloha nebyla nalezena.",
        12 => "Přílohu se nepodařilo otevřít.",
        13 => "Zápis přílohy selhal.",
        14 => "Neznámý příjemce.",
        15 => "Neplatný typ příjemce.",
        17 => "Neplatná zpráva.",
        18 => "Text zprávy je příliš dlouhý.",
        21 => "Nejednoznačný příjemce.",
        23 => "Chyba sítě.",
        25 => "Neplatní příjemci.",
        26 => "Operace není podporována (MAPI_E_NOT_SUPPORTED).",
        27 => "Poštovní klient nepodporuje Unicode (MAPISendMailW).",
        28 => "Příloha je příliš velká.",
        _ => $"Chyba MAPI (kód {code})."
    };

    /// <summary>
    /// Alokuje nespravované pole struktur; vrátí ukazatel (nebo IntPtr.Zero, pokud je pole prázdné).
    /// </summary>
    public static IntPtr AllocArray<T>(T[] items) where T : struct
    {
        // An empty array yields IntPtr.Zero, which `FreeArray` accepts and skips.
        if (items.Length == 0)
        {
            return IntPtr.Zero;
        }

        var size = Marshal.SizeOf<T>();
        // `checked` throws OverflowException instead of allocating a wrapped-around size.
        var ptr = Marshal.AllocHGlobal(checked(size * items.Length));
        for (var i = 0; i < items.Length; i++)
        {
            // fDeleteOld is false because the memory is freshly allocated and holds no earlier
            // structure to free.
            Marshal.StructureToPtr(items[i], IntPtr.Add(ptr, i * size), fDeleteOld: false);
        }

        return ptr;
    }

    /// <summary>
    /// Uvolní nespravované pole alokované v AllocArray (včetně vnitřních LPWSTR řetězců).
    /// </summary>
    public static void FreeArray<T>(IntPtr ptr, int count) where T : struct
    {
        if (ptr == IntPtr.Zero)
        {
            return;
        }

        // T and `count` must match the `AllocArray` call, because each element's strings are freed
        // by its offset before the block is released.
        var size = Marshal.SizeOf<T>();
        for (var i = 0; i < count; i++)
        {
            Marshal.DestroyStructure<T>(IntPtr.Add(ptr, i * size));
        }

        Marshal.FreeHGlobal(ptr);
    }
}
