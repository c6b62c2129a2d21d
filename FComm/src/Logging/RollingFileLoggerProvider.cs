/*
 * Writes log entries to two size-capped files. Every enabled entry goes to the main file as one
 * line. Entries at Error or above, or with an exception, also go to an error file as a framed
 * block. The provider owns both writers and the host details used in banners and blocks, and each
 * logger it creates keeps a shortened category and writes through it. Each writer locks around its
 * size check, roll and write. A block shows the first application frame, then either the exception
 * chain and stack or up to eight current application frames.
 */
using Microsoft.Extensions.Logging;

namespace FComm.Logging;

/// <summary>
/// Dual-file logger: main log (INF+) + fcomm-errors.log (ERR detail with stack trace).
/// </summary>
public sealed class RollingFileLoggerProvider : ILoggerProvider
{
    private readonly RollingFileWriter _mainWriter;
    private readonly RollingFileWriter _errorWriter;
    private readonly LogLevel _minLevel;
    /// <summary>
    /// These settable host values are read when the banner or a block is built, so values set after
    /// WriteStartupBanner appear only in later error blocks.
    /// </summary>
    internal int Port { get; set; }
    /// <summary>
    /// Captured when the provider is constructed; error blocks compute uptime from it.
    /// </summary>
    private readonly DateTime _startedAt = DateTime.Now;
    internal string AppVersion { get; set; } = "?";
    internal string Hostname { get; set; } = Environment.MachineName;
    internal string OsVersion { get; set; } = Environment.OSVersion.ToString();
    internal int Pid { get; set; } = Environment.ProcessId;
    internal string LicenseNumber { get; set; } = "";

    public RollingFileLoggerProvider(string mainFilePath, long mainMaxBytes = 2_097_152, long errorMaxBytes = 5_242_880,
        LogLevel minLevel = LogLevel.Information, string? errorFilePath = null)
    {
        _minLevel = minLevel;
        var dir = Path.GetDirectoryName(mainFilePath)!;
        // The main file's directory is created up front and, when no error path is given, also
        // receives fcomm-errors.log.
        Directory.CreateDirectory(dir);
        _mainWriter = new RollingFileWriter(mainFilePath, mainMaxBytes);
        errorFilePath ??= Path.Combine(dir, "fcomm-errors.log");
        _errorWriter = new RollingFileWriter(errorFilePath, errorMaxBytes);
    }

    internal string ErrorLogPath => _errorWriter.FilePath;

    public void WriteStartupBanner()
    {
        // The license segment is left out entirely when no number is set.
        var lic = string.IsNullOrEmpty(LicenseNumber) ? "" : $" | lic {LicenseNumber}";
        var banner = $"===== fcomm {AppVersion} | {Hostname} | {OsVersion} | PID {Pid} | port {Port}{lic} =====";
        _mainWriter.Write(banner);
        _mainWriter.Write($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [INF] Startup: fcomm spuštěn, .NET {Environment.Version}");
        // The same banner goes to both files, marking the start of a run in each.
        _errorWriter.Write(banner);
        _errorWriter.Write($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [INF] Startup: Error log inicializován");
    }
    internal LogLevel MinLevel => _minLevel;
    internal DateTime StartedAt => _startedAt;
    internal void WriteMain(string line) => _mainWriter.Write(line);
    internal void WriteError(string block) => _errorWriter.Write(block);

    public ILogger CreateLogger(string categoryName) => new RollingFileLogger(this, categoryName);
    public void Dispose() { _mainWriter.Dispose(); _errorWriter.Dispose(); }
}

// --- Rolling File Writer ---

internal sealed class RollingFileWriter : IDisposable
{
    private readonly string _filePath;
    public string FilePath => _filePath;
    private readonly long _maxBytes;
    private readonly object _lock = new();
    private StreamWriter? _writer;
    private long _currentSize;

    public RollingFileWriter(string filePath, long maxBytes)
    {
        _filePath = filePath;
        _maxBytes = maxBytes;
        OpenAppend();
    }

    private void OpenAppend()
    {
        _writer?.Dispose();
        // Size starts from the existing file, so appending after a restart keeps counting toward
        // the cap instead of starting at zero.
        _currentSize = File.Exists(_filePath) ? new FileInfo(_filePath).Length : 0;
        // AutoFlush pushes each line to the file as it is written rather than holding it until
        // Dispose.
        _writer = new StreamWriter(_filePath, append: true, System.Text.Encoding.UTF8) { AutoFlush = true };
    }

    private void Roll()
    {
        _writer?.Dispose(); _writer = null;
        var rollPath = _filePath + ".1";
        // Only one backup is kept: an older .1 is deleted, the current file becomes .1, and a
        // fresh file is opened.
        if (File.Exists(rollPath)) File.Delete(rollPath);
        if (File.Exists(_filePath)) File.Move(_filePath, rollPath);
        OpenAppend();
    }

    public void Write(string text)
    {
        lock (_lock)
        {
            // The check runs before writing, so a file can pass the cap by one entry: with cap
            // 2,097,152 and size 2,097,000, a 500-byte line is still written (size 2,097,502), and
            // the next write rolls.
            if (_currentSize > _maxBytes) Roll();
            _writer!.WriteLine(text);
            // Size is estimated as UTF-8 bytes plus two for the line terminator, not re-read from
            // disk.
            _currentSize += System.Text.Encoding.UTF8.GetByteCount(text) + 2;
        }
    }
    public void Dispose() { lock (_lock) { _writer?.Dispose(); _writer = null; } }
}

// --- Logger ---

internal sealed class RollingFileLogger : ILogger
{
    private readonly RollingFileLoggerProvider _provider;
    private readonly string _category;

    public RollingFileLogger(RollingFileLoggerProvider provider, string category)
    {
        _provider = provider;
        // Only the text after the last dot is kept, so "A.B.Worker" becomes "Worker".
        _category = category.Contains('.') ? category[(category.LastIndexOf('.') + 1)..] : category;
    }

    /// <summary>
    /// With the default Information minimum, Trace and Debug entries are dropped before any
    /// formatting.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel >= _provider.MinLevel;
    /// <summary>
    /// Scopes are not supported; callers receive null.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) => null;

    public void Log<TState>(LogLevel logLevel, EventId eventId,
        TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;

        var lvl = logLevel switch
        {
            LogLevel.Trace => "TRC",
            LogLevel.Debug => "DBG",
            LogLevel.Information => "INF",
            LogLevel.Warning => "WRN",
            LogLevel.Error => "ERR",
            LogLevel.Critical => "CRT",
            _ => "???"
        };

        var timestamp = DateTime.Now;
        var message = formatter(state, exception);

        // --- Main log (INF+ /file) ---
        var mainLine = $"{timestamp:yyyy-MM-dd HH:mm:ss.fff} [{lvl}] {_category}: {message}";
        // The main line gets only the exception type name and message; the chain and stack trace
        // go to the error file.
        if (exception != null) mainLine += $"  [{exception.GetType().Name}: {exception.Message}]";
        _provider.WriteMain(mainLine);

        // --- Error detail log ---
        if (logLevel >= LogLevel.Error || exception != null)
            WriteErrorDetail(timestamp, lvl, message, exception);
    }

    private void WriteErrorDetail(DateTime timestamp, string lvl, string message, Exception? exception)
    {
        var block = new System.Text.StringBuilder(1024);
        block.AppendLine("╔══════════════════════════════════════════════════════════════");
        block.AppendLine($"║ {timestamp:yyyy-MM-dd HH:mm:ss.fff} [{lvl}] {_category}");
        block.AppendLine($"║ Message: {message}");

        // Application code location only — skip logger wrapper and framework frames
        var callerInfo = ResolveCallerInfo();
        if (callerInfo != null)
            block.AppendLine($"║ Caller: {callerInfo}");

        if (exception != null)
        {
            block.AppendLine("║");
            // Full exception chain
            var ex = exception; int depth = 0;
            // The chain stops after ten levels: Exception, then Inner[1] through Inner[9].
            while (ex != null && depth < 10)
            {
                var label = depth == 0 ? "Exception" : $"Inner[{depth}]";
                block.AppendLine($"║ {label}: {ex.GetType().FullName}");
                block.AppendLine($"║   {ex.Message}");
                ex = ex.InnerException; depth++;
            }

            // Stack trace
            if (!string.IsNullOrEmpty(exception.StackTrace))
            {
                block.AppendLine("║");
                block.AppendLine("║ Stack Trace:");
                // Splitting on '\n' and trimming '\r' prints one frame per line for both LF and
                // CRLF traces, and blank lines are dropped.
                foreach (var line in exception.StackTrace.Split('\n'))
                {
                    var t = line.TrimEnd('\r').Trim();
                    if (!string.IsNullOrEmpty(t)) block.AppendLine($"║   {t}");
                }
            }
        }
        else
        {
            // No exception — use current app stack for context
            var appFrames = ResolveAppStackFrames(8);
            if (appFrames.Count > 0)
            {
                block.AppendLine("║");
                block.AppendLine("║ App stack:");
                foreach (var f in appFrames)
                    block.AppendLine($"║   {f}");
            }
        }

        block.AppendLine("║");
        block.AppendLine("║ Context:");
        block.AppendLine($"║   fcomm: {_provider.AppVersion}");
        block.AppendLine($"║   Host: {_provider.Hostname}");
        block.AppendLine($"║   OS: {_provider.OsVersion}");
        block.AppendLine($"║   PID: {_provider.Pid}");
        var uptime = DateTime.Now - _provider.StartedAt;
        // Whole days come first, so an uptime of 1 day 2 hours prints as 1.02:00:00.
        block.AppendLine($"║   Uptime: {uptime:d\\.hh\\:mm\\:ss}");
        block.Append("╚══════════════════════════════════════════════════════════════");

        _provider.WriteError(block.ToString());
    }

    /// <summary>Find first non-logging, non-framework frame in current call stack.</summary>
    private static string? ResolveCallerInfo()
    {
        var frames = ResolveAppStackFrames(1);
        return frames.Count > 0 ? frames[0] : null;
    }

    /// <summary>Get up to maxFrames application code locations from current stack.</summary>
    private static System.Collections.Generic.List<string> ResolveAppStackFrames(int maxFrames)
    {
        var result = new System.Collections.Generic.List<string>(maxFrames);
        // File names and line numbers come back only when symbol information is available;
        // otherwise frames print without a location.
        var st = new System.Diagnostics.StackTrace(fNeedFileInfo: true);
        for (int i = 0; i < st.FrameCount && result.Count < maxFrames; i++)
        {
            var frame = st.GetFrame(i);
            var method = frame?.GetMethod();
            var type = method?.DeclaringType;
            // Frames lacking a method or declaring type cannot be named and are skipped.
            if (type == null || method == null) continue;

            var asmName = type.Assembly.GetName().Name ?? "";
            // A frame counts only if its assembly passes IsAppAssembly, its namespace lacks
            // "Logging", and it is neither logger type, so the logger's own frames are excluded.
            if (!IsAppAssembly(asmName)) continue;
            if (type.Namespace?.Contains("Logging") == true) continue;
            if (type == typeof(RollingFileLogger) || type == typeof(RollingFileLoggerProvider)) continue;

            var cls = type.FullName ?? type.Name;
            var methodName = method.Name;
            var file = frame!.GetFileName();
            var line = frame.GetFileLineNumber();

            // With location this gives e.g. "at Ns.Type.Method in File.cs:42"; otherwise just "at
            // Ns.Type.Method".
            if (!string.IsNullOrEmpty(file) && line > 0)
            {
                var shortFile = Path.GetFileName(file);
                result.Add($"at {cls}.{methodName} in {shortFile}:{line}");
            }
            else
            {
                result.Add($"at {cls}.{methodName}");
            }
        }
        return result;
    }

    /// <summary>
    /// Prefix tests ignore case, so "fcomm.Tools" and "MELVOVEX.Core" both count as application
    /// assemblies.
    /// </summary>
    private static bool IsAppAssembly(string asmName) =>
        asmName.StartsWith("FComm", StringComparison.OrdinalIgnoreCase) ||
        asmName.StartsWith("MelvoVex", StringComparison.OrdinalIgnoreCase) ||
        asmName.Equals("fcomm", StringComparison.OrdinalIgnoreCase);
}
