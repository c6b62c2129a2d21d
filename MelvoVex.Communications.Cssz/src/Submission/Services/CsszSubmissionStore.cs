using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelvoVex.Communications.Cssz.Submission.Models;
using Microsoft.Extensions.Logging;

namespace MelvoVex.Communications.Cssz.Submission.Services;

/// <summary>
/// One record per filing, serialized both inside the store envelope and alone as
/// results/{SubmissionId}.json, so renaming a property breaks reading either file.
/// </summary>
public sealed class PendingSubmission
{
    public string SubmissionId { get; set; } = "";
    public string CorrelationId { get; set; } = "";
    public string ClassName { get; set; } = "";
    public string VS { get; set; } = "";
    public CsszServerMode Mode { get; set; }
    public CsszSubmissionState State { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime NextPollAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public CsszSubmitResult? FinalResult { get; set; }

    /// <summary>
    /// Kdy byl výsledek úspěšně doručen klientovi (pollem). Null = ještě nedoručen.
    /// </summary>
    public DateTime? DeliveredToClientAt { get; set; }

    /// <summary>
    /// SID Windows uživatele (klientské aplikace), který záznam vytvořil. Null
    /// = SID se nepodařilo určit (např. mimo Windows).
    /// </summary>
    public string? OwnerSid { get; set; }
}

/// <summary>
/// Perzistovaná evidence ČSSZ podání, která přežije pád/restart agenta.
/// Ukládá se do userData adresáře z <see cref="CsszDataPaths"/>, do kterého
/// může zapisovat více běžících procesů nad týmž souborem.
///
/// Spolehlivost vůči souběžným procesům: každá změna běží pod souborovým
/// zámkem <c>store.lock</c>; čtení používá cache, která se obnoví při změně
/// razítka souboru (čas zápisu, velikost).
/// </summary>
public sealed class CsszSubmissionStore
{
    /// <summary>
    /// Public entry point uses the per-user data directory; the internal overload lets tests point
    /// the store at a scratch folder.
    /// </summary>
    public CsszSubmissionStore(ILogger<CsszSubmissionStore> logger)
        : this(logger, DefaultDataDirectory()) { }

    internal CsszSubmissionStore(ILogger<CsszSubmissionStore> logger, string dataDirectory)
    {
        _logger = logger;
        _dataDir = dataDirectory;
        // Both directories are created up front so later atomic writes and results lookups never
        // fail on a missing folder.
        Directory.CreateDirectory(_dataDir);
        _resultsDir = Path.Combine(_dataDir, "results");
        Directory.CreateDirectory(_resultsDir);
        _persistencePath = Path.Combine(_dataDir, "cssz_submissions.json");
        _lockPath = Path.Combine(_dataDir, "store.lock");
    }

    private readonly object _sync = new();
    private readonly string _dataDir;
    private readonly string _persistencePath;
    private readonly string _resultsDir;
    private readonly string _lockPath;
    private readonly ILogger<CsszSubmissionStore> _logger;

    // Cache nad souborem; aktualizuje se pod _sync zámkem. Protože nad týmž
    // souborem mohou pracovat dva procesy, obnovuje se, jakmile se změní
    // razítko souboru (čas posledního zápisu, velikost).
    private Dictionary<string, PendingSubmission> _cache = new();
    /// <summary>
    /// Size -1 matches the stamp of a missing file, so a fresh store with no file does not reload
    /// on every read.
    /// </summary>
    private (DateTime Mtime, long Size) _cacheStamp = (DateTime.MinValue, -1);
    private long _revision;
    private bool _lockUnavailableLogged;

    internal string PersistencePath => _persistencePath;

    internal string ResultsDirectory => _resultsDir;

    public string DataDirectory => _dataDir;

    /// <summary>
    /// Revize cache naposledy viděná tímto procesem (no-op detekce, test).
    /// </summary>
    public long Revision
    {
        get
        {
            lock (_sync)
                return _revision;
        }
    }

    /// <summary>
    /// Výchozí retention pro <see cref="PurgeDelivered"/>.
    /// </summary>
    public static readonly TimeSpan DefaultRetention = TimeSpan.FromDays(90);

    /// <summary>
    /// Maximální doba čekání na výhradní zámek souboru při zápisu.
    /// </summary>
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Case-insensitive names and string enums keep files readable if property casing or enum order
    /// changes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// userData adresář z <see cref="CsszDataPaths"/>.
    /// </summary>
    public static string DefaultDataDirectory() => CsszDataPaths.UserDataDirectory();

    public void AddPending(PendingSubmission submission)
    {
        // Only filled when the caller left it null, so an owner set earlier is never overwritten.
        submission.OwnerSid ??= CurrentUserSid();
        Mutate(d =>
        {
            // Indexer assignment means adding the same SubmissionId twice replaces the earlier
            // record instead of throwing.
            d[submission.SubmissionId] = submission;
            return true;
        });
    }

    public PendingSubmission? Get(string submissionId)
    {
        if (string.IsNullOrWhiteSpace(submissionId))
            return null;

        // Refresh happens outside _sync and then the cache is read under it, so another process's
        // write can land in between; the result is at most one stamp old.
        RefreshIfChanged();
        lock (_sync)
        {
            if (_cache.TryGetValue(submissionId, out var s))
                return s;
        }

        // Fallback: záznam ve store chybí, výsledek ale může ležet
        // v results/{id}.json. Pokud existuje, vrátíme ho.
        return TryReadResultFile(submissionId);
    }

    public PendingSubmission? GetByCorrelationId(string correlationId)
    {
        if (string.IsNullOrWhiteSpace(correlationId))
            return null;

        RefreshIfChanged();
        lock (_sync)
        {
            foreach (var s in _cache.Values)
                if (string.Equals(s.CorrelationId, correlationId, StringComparison.OrdinalIgnoreCase))
                    return s;
        }

        // Linear scan of the cache, then of every results file; cost grows with the number of
        // filings.
        return TryReadResultByCorrelationId(correlationId);
    }

    public void UpdateState(string submissionId, CsszSubmissionState newState, int nextPollIntervalSec)
    {
        Mutate(d =>
        {
            if (!d.TryGetValue(submissionId, out var s))
                return false;
            s.State = newState;
            // Intervals below 30 seconds are raised to 30, e.g. a requested 5 polls after 30s, a
            // requested 120 after 120s.
            s.NextPollAt = DateTime.UtcNow.AddSeconds(Math.Max(nextPollIntervalSec, 30));
            return true;
        });
    }

    public void MarkCompleted(string submissionId, CsszSubmitResult result)
    {
        Mutate(d =>
        {
            if (!d.TryGetValue(submissionId, out var s))
                return false;
            s.State = result.State;
            s.FinalResult = result;
            s.CompletedAt = DateTime.UtcNow;
            // The results file is written inside the mutation so it exists before the store
            // records completion; if the store write later fails, Load can still recover the
            // result.
            WriteResultFile(s);
            return true;
        });
    }

    /// <summary>
    /// Označí výsledek jako doručený klientovi. Idempotentní – první volání
    /// nastaví <see cref="PendingSubmission.DeliveredToClientAt"/>, další jsou
    /// no-op. Vrátí <c>true</c>, pokud je záznam nalezen (i když byl už dřív ack).
    /// </summary>
    public bool TryAcknowledge(string submissionId) => TryAcknowledge(submissionId, DateTime.UtcNow);

    /// <summary>
    /// Verze ack s injektovatelným "now" pro testy retentions – produkce používá
    /// <see cref="DateTime.UtcNow"/> ekvivalentně.
    /// </summary>
    internal bool TryAcknowledge(string submissionId, DateTime utcNow)
    {
        if (string.IsNullOrWhiteSpace(submissionId))
            return false;

        var found = false;
        // The callback may run against a freshly read dictionary, so "found" is set from inside it
        // rather than from the cache.
        Mutate(d =>
        {
            if (!d.TryGetValue(submissionId, out var s))
            {
                // Záznam ve store chybí: zkus ho načíst z results souboru,
                // pokud ho tam předchozí MarkCompleted zapsal. Jinak nemá
                // smysl si pamatovat výsledky, které nejsou k doručení.
                s = TryReadResultFile(submissionId);
                if (s == null)
                    return false;
                // A record recovered from its results file is put back into the store so the
                // acknowledgement time is persisted.
                d[s.SubmissionId] = s;
            }

            found = true;
            // ??= keeps the first acknowledgement time; later calls do not push the retention
            // window forward.
            s.DeliveredToClientAt ??= utcNow;
            return true;
        });
        return found;
    }

    public IReadOnlyList<PendingSubmission> GetAll()
    {
        RefreshIfChanged();
        lock (_sync)
        {
            return _cache.Values
                .OrderByDescending(s => s.CreatedAt)
                .ToList();
        }
    }

    public IEnumerable<PendingSubmission> GetDuePending(DateTime now)
    {
        // Forced reload because polling decisions must see states written by another process even
        // when the file stamp looks unchanged.
        RefreshIfChanged(force: true);
        lock (_sync)
        {
            return _cache.Values
                .Where(s => s.State is CsszSubmissionState.Pending or CsszSubmissionState.Processing
                            && s.NextPollAt <= now)
                .ToList();
        }
    }

    public bool HasUnfinished()
    {
        RefreshIfChanged(force: true);
        lock (_sync)
        {
            return _cache.Values.Any(s => s.State is CsszSubmissionState.Pending or CsszSubmissionState.Processing);
        }
    }

    public void Load()
    {
        var recovered = 0;
        Mutate(d =>
        {
            // Returns true only when something was recovered, so a plain Load does not rewrite the
            // file or bump the revision.
            recovered = MergeResultFiles(d);
            return recovered > 0;
        });

        int cachedCount;
        lock (_sync)
            cachedCount = _cache.Count;

        _logger.LogInformation("Načteno {Count} ČSSZ podání z {Path} (z toho {Recovered} obnoveno z results)",
            cachedCount, _persistencePath, recovered);
    }

    /// <summary>
    /// Odstraní doručená podání starší než <paramref name="retention"/>. Nedoručená
    /// podání se nemažou vůbec.
    /// </summary>
    public int PurgeDelivered(TimeSpan retention, DateTime utcNow)
    {
        var cutoff = utcNow - retention;
        var removed = 0;
        Mutate(d =>
        {
            var toRemove = d.Values
                .Where(s => s.DeliveredToClientAt.HasValue && s.DeliveredToClientAt!.Value < cutoff)
                .Select(s => s.SubmissionId)
                .ToList();
            foreach (var id in toRemove)
            {
                d.Remove(id);
                // The results file is deleted too, otherwise Get or Load would bring the purged
                // record back.
                TryDeleteResultFile(id);
            }
            removed = toRemove.Count;
            return removed > 0;
        });
        return removed;
    }

    /// <summary>
    /// Always returns true, so the current file content is rewritten with a higher revision.
    /// </summary>
    public void Persist() => Mutate(_ => true);

    /// <summary>
    /// Výhradní modifikace: pod <see cref="_sync"/> (vlákna procesu) a výhradním
    /// <c>store.lock</c> (napříč procesy) se soubor načte, upraví a při změně
    /// atomicky zapíše se zvýšenou revizí.
    /// </summary>
    private void Mutate(Func<Dictionary<string, PendingSubmission>, bool> change)
    {
        // In-process lock is taken before the file lock so threads of one process do not compete
        // for store.lock among themselves.
        lock (_sync)
        using (AcquireStoreLock())
        {
            // Changes are always applied to what is on disk now, not to the cache, so another
            // process's recent writes are not lost; a file that cannot be read fails the change
            // and is left as it is.
            var file = ReadFile(forChange: true);
            if (change(file.Submissions))
            {
                file.Revision++;
                try
                {
                    CsszDataPaths.AtomicWrite(
                        _persistencePath,
                        JsonSerializer.Serialize(file, JsonOpts));
                }
                catch (Exception ex)
                {
                    // A failed write is passed on to the caller, and the cache does not take the
                    // unsaved change.
                    _logger.LogError(ex, "Nepodařilo se zapsat ČSSZ podání do {Path}", _persistencePath);
                    throw;
                }
            }

            SetCache(file);
        }
    }

    /// <summary>
    /// Re-načte store, pokud se razítko souboru (čas zápisu, velikost) změnilo.
    /// <paramref name="force"/> vynutí načtení vždy.
    /// </summary>
    private void RefreshIfChanged(bool force = false)
    {
        lock (_sync)
        {
            // Stamp comparison misses a rewrite with identical size within the file-time
            // resolution; callers that cannot afford that pass force.
            if (!force && FileStamp() == _cacheStamp)
                return;
            SetCache(ReadFile());
        }
    }

    private (DateTime Mtime, long Size) FileStamp()
    {
        try
        {
            var fi = new FileInfo(_persistencePath);
            return fi.Exists ? (fi.LastWriteTimeUtc, fi.Length) : (DateTime.MinValue, -1);
        }
        catch
        {
            // Size -2 differs from both a real file and a missing one, so a failing stat always
            // triggers a reload.
            return (DateTime.MinValue, -2);
        }
    }

    private void SetCache(StoreFile file)
    {
        _cache = file.Submissions;
        _revision = file.Revision;
        // Stamp is read after the cache is set; a write by another process in between is taken as
        // already seen.
        _cacheStamp = FileStamp();
    }

    /// <summary>
    /// Načte store. Během zápisu druhého procesu může být soubor dočasně
    /// nedostupný – IOException se několikrát opakuje, jiná chyba vrátí prázdný
    /// store, nebo se při změně (<paramref name="forChange"/>) předá volajícímu.
    /// Chybějící <c>SubmissionId</c> se doplní z klíče slovníku.
    /// </summary>
    private StoreFile ReadFile(bool forChange = false)
    {
        var attempt = 0;
        while (true)
        {
            try
            {
                if (!File.Exists(_persistencePath))
                    return new StoreFile();

                var content = File.ReadAllText(_persistencePath);
                var file = JsonSerializer.Deserialize<StoreFile>(content, JsonOpts) ?? new StoreFile();
                foreach (var (key, value) in file.Submissions)
                {
                    // Records written without SubmissionId get their dictionary key, so Get and
                    // Purge can rely on the id.
                    if (string.IsNullOrEmpty(value.SubmissionId))
                        value.SubmissionId = key;
                }

                return file;
            }
            catch (IOException) when (attempt < 5)
            {
                Thread.Sleep(50);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Nepodařilo se načíst ČSSZ podání z {Path}", _persistencePath);
                // A change must not write an empty store over an unreadable file; a read just
                // sees no filings.
                if (forChange)
                    throw;
                return new StoreFile();
            }

            attempt++;
        }
    }

    /// <summary>
    /// Výhradní zámek <c>store.lock</c> (<see cref="FileShare.None"/>). Při sdílení
    /// s jiným procesem se pokus opakuje do <see cref="LockTimeout"/>; po jeho
    /// vypršení nebo při jiné chybě vrací null a kritickou sekci pak chrání
    /// jen <see cref="_sync"/> v rámci procesu.
    /// </summary>
    private FileStream? AcquireStoreLock()
    {
        var deadline = DateTime.UtcNow + LockTimeout;
        while (true)
        {
            try
            {
                // The lock file is never deleted; only the open handle with FileShare.None
                // excludes other processes, and disposing it releases the lock.
                return new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException ex) when (IsSharingViolation(ex) && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(25);
            }
            catch (Exception ex)
            {
                // Zámek se nepodařil získat ani po vypršení lhůty (nebo k němu
                // není přístup vůbec). Zápis i reload pokračují bez něj;
                // vraceným null-em se Mutate nezhroutí, proto fail soft
                // s jednorázovým upozorněním.
                if (!_lockUnavailableLogged)
                {
                    _lockUnavailableLogged = true;
                    _logger.LogWarning(ex,
                        "Zámek ČSSZ store {Path} nelze získat, zápis pokračuje bez něj", _lockPath);
                }
                return null;
            }
        }
    }

    internal static bool IsSharingViolation(IOException ex)
    {
        // Low 16 bits of the HResult carry the Win32 error; 32 is sharing violation and 33 lock
        // violation.
        var code = ex.HResult & 0xFFFF;
        return code is 32 or 33;
    }

    private static string? CurrentUserSid()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return id.User?.Value;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Doplní do store záznamy z results/*.json. Store je autoritativní,
    /// proto existující záznam v něm vždy vyhrává nad results souborem.
    /// </summary>
    private int MergeResultFiles(Dictionary<string, PendingSubmission> d)
    {
        var recovered = 0;
        if (!Directory.Exists(_resultsDir))
            return 0;

        foreach (var file in Directory.GetFiles(_resultsDir, "*.json"))
        {
            try
            {
                var json = File.ReadAllText(file);
                var s = JsonSerializer.Deserialize<PendingSubmission>(json, JsonOpts);
                if (s == null || string.IsNullOrEmpty(s.SubmissionId))
                    continue;
                // Existing store entries win over results files, even if the file is newer.
                if (d.ContainsKey(s.SubmissionId))
                    continue;

                d[s.SubmissionId] = s;
                recovered++;
                _logger.LogWarning(
                    "Obnoveno ČSSZ podání {ID} (CorrelationID={CID}) ze souboru výsledku {Path}",
                    s.SubmissionId, s.CorrelationId, file);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Nepodařilo se načíst soubor výsledku {Path}", file);
            }
        }

        return recovered;
    }

    private void WriteResultFile(PendingSubmission s)
    {
        try
        {
            var path = ResultFilePath(s.SubmissionId);
            CsszDataPaths.AtomicWrite(path, JsonSerializer.Serialize(s, JsonOpts));

            _logger.LogInformation(
                "Uložen výsledek ČSSZ podání {ID} (CorrelationID={CID}, State={State}) do {Path}",
                s.SubmissionId, s.CorrelationId, s.State, path);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Nepodařilo se zapsat soubor výsledku pro {ID}", s.SubmissionId);
        }
    }

    private PendingSubmission? TryReadResultFile(string submissionId)
    {
        var path = ResultFilePath(submissionId);
        if (!File.Exists(path))
            return null;

        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<PendingSubmission>(json, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Nepodařilo se načíst výsledek {ID} z {Path}", submissionId, path);
            return null;
        }
    }

    /// <summary>
    /// Fallback pro <see cref="GetByCorrelationId"/> – reverzní lookup přes
    /// results adresář pro podání, které ve store chybí.
    /// </summary>
    private PendingSubmission? TryReadResultByCorrelationId(string correlationId)
    {
        if (!Directory.Exists(_resultsDir))
            return null;

        foreach (var file in Directory.GetFiles(_resultsDir, "*.json"))
        {
            try
            {
                var s = JsonSerializer.Deserialize<PendingSubmission>(File.ReadAllText(file), JsonOpts);
                if (s != null && string.Equals(s.CorrelationId, correlationId, StringComparison.OrdinalIgnoreCase))
                    return s;
            }
            catch
            {
                // nečitelný soubor se přeskočí
            }
        }

        return null;
    }

    private void TryDeleteResultFile(string submissionId)
    {
        try
        {
            var path = ResultFilePath(submissionId);
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Nepodařilo se smazat soubor výsledku {ID}", submissionId);
        }
    }

    /// <summary>
    /// The id goes straight into the file name, so it must contain only characters valid in a file
    /// name.
    /// </summary>
    private string ResultFilePath(string submissionId) =>
        Path.Combine(_resultsDir, submissionId + ".json");

    /// <summary>
    /// Obálka na disku. Revize roste s každým uložením.
    /// </summary>
    private sealed class StoreFile
    {
        public long Revision { get; set; }
        public Dictionary<string, PendingSubmission> Submissions { get; set; } = new();
    }
}
