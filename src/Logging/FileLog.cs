using Microsoft.Extensions.Logging;
using System.Text;
using System.Text.RegularExpressions;

namespace TelephoneSip.Logging;

/// <summary>
/// Diagnostic file log: diag\telephone-sip-YYYYMMDD.log next to the executable (context.md §1.13).
/// Opening one daily file per day.
/// </summary>
public sealed class FileLog : IDisposable
{
    /// <summary>
    /// The newest 14 files by name are kept; yyyyMMdd names sort by date.
    /// </summary>
    private const int RetainedFiles = 14;
    private const string FilePrefix = "telephone-sip-";

    private readonly string _directory;
    private readonly object _lock = new();
    private StreamWriter? _writer;
    private DateTime _writerDate;
    /// <summary>
    /// Replaced as a whole array and read without the lock, so a write sees either the old or the
    /// new set.
    /// </summary>
    private volatile string[] _secrets = [];

    public LogLevel MinimumLevel { get; set; } = LogLevel.Information;

    /// <summary>
    /// Threshold for the libraries' own logs (SIPSorcery, LLamaSharp native messages), coarser than
    /// <see cref="MinimumLevel"/> by default. Lowering it to Debug restores their detailed output on demand
    /// without touching the application categories above.
    /// </summary>
    public LogLevel LibraryMinimumLevel { get; set; } = LogLevel.Warning;

    public FileLog(string directory)
    {
        _directory = directory;
        Directory.CreateDirectory(directory);
        PurgeOldFiles();
    }

    /// <summary>Enregistre des valeurs sensibles (mot de passe, jeton, clé) qui ne doivent jamais figurer dans le journal.</summary>
    public void SetSecrets(params string[] secrets)
        => _secrets = [.. secrets.Where(s => !string.IsNullOrEmpty(s) && s.Length >= 3).Distinct()];

    public void Debug(string category, string message) => Write(LogLevel.Debug, category, message);
    public void Info(string category, string message) => Write(LogLevel.Information, category, message);
    public void Warn(string category, string message, Exception? exception = null)
        => Write(LogLevel.Warning, category, message, exception);
    public void Error(string category, string message, Exception? exception = null)
        => Write(LogLevel.Error, category, message, exception);

    public void Write(LogLevel level, string category, string message, Exception? exception = null)
    {
        if (level < MinimumLevel) return;
        WriteRaw(level, category, message, exception);
    }

    /// <summary>
    /// Writes without applying <see cref="MinimumLevel"/>: the library bridge applies its own threshold.
    /// </summary>
    internal void WriteRaw(LogLevel level, string category, string message, Exception? exception)
    {
        // The exception text is masked too, since it joins the message before Sanitize.
        string text = exception is null ? message : message + Environment.NewLine + exception;
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Label(level)}] {category}: {Sanitize(text)}";
        lock (_lock)
        {
            try
            {
                EnsureWriter();
                _writer!.WriteLine(line);
            }
            catch
            {
                // Logging must never disrupt the softphone.
            }
        }
    }

    /// <summary>Deletes every daily log file and starts one from a clean slate (menu AlloDesk &gt; Effacer les logs).</summary>
    public int Clear()
    {
        lock (_lock)
        {
            int removed = 0;
            // Files still open elsewhere are skipped and not counted in the returned number.
            try { _writer?.Dispose(); } catch { }
            _writer = null;
            try
            {
                var dir = new DirectoryInfo(_directory);
                foreach (var file in dir.GetFiles(FilePrefix + "*.log"))
                {
                    try { file.Delete(); removed++; } catch { }
                }
            }
            catch { }
            return removed;
        }
    }

    /// <summary>
    /// Caviarde les valeurs sensibles enregistrées par <see cref="SetSecrets"/> ainsi que la réponse
    /// digest des REGISTER SIP : lisible dans un journal, elle permet un brute-force hors-ligne du mot
    /// de passe (RFC 2617).
    /// </summary>
    public string Sanitize(string text)
    {
        // Replacements are case-sensitive and plain text, so a secret written in another case or
        // encoding stays visible.
        string result = DigestResponse.Replace(text, "response=\"***\"");
        foreach (var secret in _secrets)
            result = result.Replace(secret, "***");
        return result;
    }

    private static readonly Regex DigestResponse = new(@"response=""[^""]*""", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static string Label(LogLevel level) => level switch
    {
        LogLevel.Trace => "TRC",
        LogLevel.Debug => "DBG",
        LogLevel.Information => "INF",
        LogLevel.Warning => "AVT",
        LogLevel.Error => "ERR",
        LogLevel.Critical => "CRT",
        _ => "---"
    };

    private void EnsureWriter()
    {
        DateTime today = DateTime.Today;
        // The file changes at the first write after local midnight.
        if (_writer is not null && _writerDate == today) return;

        _writer?.Dispose();
        // FileShare.ReadWrite lets another process read the log while it is written.
        var stream = new FileStream(Path.Combine(_directory, FilePrefix + today.ToString("yyyyMMdd") + ".log"),
            FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        // AutoFlush puts each line on disk right away, so a crash loses at most the line being
        // written.
        _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        _writerDate = today;
    }

    /// <summary>
    /// Runs only at construction; a long-running process keeps writing new daily files without
    /// pruning.
    /// </summary>
    private void PurgeOldFiles()
    {
        try
        {
            var dir = new DirectoryInfo(_directory);
            foreach (var file in dir.GetFiles(FilePrefix + "*.log")
                         .OrderByDescending(f => f.Name)
                         .Skip(RetainedFiles))
            {
                file.Delete();
            }
        }
        catch
        {
            // Best effort, no diagnostics yet.
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}
