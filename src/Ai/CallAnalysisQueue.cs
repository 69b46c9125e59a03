using System.Runtime.InteropServices;
using TelephoneSip.Audio;
using TelephoneSip.Data;
using TelephoneSip.Logging;

namespace TelephoneSip.Ai;

/// <summary>
/// L'analyse des appels enregistrés, en arrière-plan et un appel à la fois : transcription
/// (Whisper), attribution des voix par les deux canaux de l'enregistrement stéréo, puis résumé si
/// le réglage le demande et que le modèle est là. Rien ne tourne pendant une communication.
/// </summary>
public sealed class CallAnalysisQueue : IDisposable
{
    private const string Category = "IA";
    /// <summary>Reprise sans signal : fin d'une pause, ordinateur devenu inactif.</summary>
    private static readonly TimeSpan Recheck = TimeSpan.FromMinutes(1);
    /// <summary>Les appels enregistrés depuis ce délai sont analysés d'office.</summary>
    private static readonly TimeSpan AutomaticWindow = TimeSpan.FromDays(1);
    private static readonly TimeSpan IdleAfter = TimeSpan.FromMinutes(5);

    private readonly CallHistoryRepository _history;
    private readonly FileLog _log;
    private readonly Func<bool> _busy;
    private readonly Func<(bool Transcription, bool Summary, bool IdleOnly)> _settings;
    private readonly Func<CallRecord, string> _context;
    private readonly object _lock = new();
    private readonly List<long> _requested = new();
    private readonly HashSet<long> _done = new();
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _stop = new();
    private CancellationTokenSource? _current;
    private bool _paused;

    public CallAnalysisQueue(CallHistoryRepository history, FileLog log, Func<bool> busy,
        Func<(bool, bool, bool)> settings, Func<CallRecord, string> context)
    {
        _history = history;
        _log = log;
        _busy = busy;
        _settings = () => settings();
        _context = context;
        SummaryModel.UseLog(log);
        _ = Task.Run(RunAsync);
    }

    /// <summary>Fin de l'analyse d'un appel, avec le statut enregistré (transcrit, resume, erreur, ignore).</summary>
    public event Action<long, string>? Completed;

    /// <summary>Avancement : l'étape, et sa part faite (0 à 1) quand elle se mesure ; une étape vide clôt l'affichage.</summary>
    public event Action<long, string, double?>? Progress;

    /// <summary>L'appel en cours d'analyse.</summary>
    public long? CurrentCallId { get; private set; }

    /// <summary>Analyse demandée pour cet appel, avant les appels analysés d'office.</summary>
    public void Request(long callId)
    {
        lock (_lock)
        {
            if (!_requested.Contains(callId)) _requested.Add(callId);
            _paused = false;
        }
        _signal.Release();
    }

    /// <summary>Une communication commence : l'analyse en cours s'interrompt et reprendra après elle.</summary>
    public void Pause()
    {
        lock (_lock)
        {
            _paused = true;
            _current?.Cancel();
        }
    }

    /// <summary>Les communications sont finies : la file reprend et cherche les appels à analyser.</summary>
    public void Poke()
    {
        lock (_lock) _paused = false;
        _signal.Release();
    }

    public void Dispose()
    {
        _stop.Cancel();
        lock (_lock) _current?.Cancel();
    }

    private async Task RunAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await _signal.WaitAsync(Recheck, _stop.Token).ConfigureAwait(false);
                while (Next() is { } callId)
                    await AnalyzeAsync(callId).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _log.Warn(Category, "File d'analyse : recherche des appels impossible.", ex);
            }
        }
    }

    /// <summary>Le prochain appel à analyser, ou null s'il faut attendre.</summary>
    private long? Next()
    {
        var settings = _settings();
        // Asked outside the lock: the call manager raises CallAdded (Pause) under its own.
        var busy = _busy();
        lock (_lock)
        {
            if (_stop.IsCancellationRequested || _paused) return null;
            // With automatic transcription off, requests are dropped rather than kept for later.
            if (!settings.Transcription)
            {
                _requested.Clear();
                return null;
            }
            if (busy) return null;
            if (_requested.Count > 0)
            {
                var id = _requested[0];
                _requested.RemoveAt(0);
                return id;
            }
        }
        // Calls are picked up on their own only once the model is there and, if asked, the computer idle.
        if (!SpeechModel.IsInstalled || (settings.IdleOnly && !UserIdle())) return null;
        var recent = _history.GetSince(DateTimeOffset.Now - AutomaticWindow, 200, allLines: true)
            .Where(r => r.HasRecording && r.AiStatus == null && r.EndedAt != null)
            .OrderBy(r => r.StartedAt);
        lock (_lock)
            return recent.Where(r => !_done.Contains(r.Id)).Select(r => (long?)r.Id).FirstOrDefault();
    }

    private async Task AnalyzeAsync(long callId)
    {
        var cancel = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        lock (_lock)
        {
            _current = cancel;
            _done.Add(callId);
        }
        CurrentCallId = callId;
        string? status = null;
        try
        {
            status = await ProcessAsync(callId, cancel.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Paused by a call: this one comes back first once the call is over.
            _log.Info(Category, $"Analyse de l'appel {callId} interrompue : elle reprendra après la communication.");
            lock (_lock)
            {
                _done.Remove(callId);
                if (!_stop.IsCancellationRequested) _requested.Insert(0, callId);
            }
        }
        catch (Exception ex)
        {
            _log.Error(Category, $"Analyse de l'appel {callId} impossible.", ex);
            Save(callId, CallRecord.AiFailed, null, null);
            status = CallRecord.AiFailed;
        }
        finally
        {
            // Cleared before the events, so a new request is accepted as soon as this one ends.
            CurrentCallId = null;
            lock (_lock) _current = null;
            cancel.Dispose();
        }
        if (status != null) Completed?.Invoke(callId, status);
        else Progress?.Invoke(callId, "", null);
    }

    private async Task<string> ProcessAsync(long callId, CancellationToken cancel)
    {
        var record = _history.Get(callId);
        if (record is null || !record.HasRecording || !File.Exists(record.RecordingPath))
        {
            _log.Info(Category, $"Appel {callId} : pas d'enregistrement à analyser.");
            Save(callId, CallRecord.AiSkipped, null, null);
            return CallRecord.AiSkipped;
        }
        if (!SpeechModel.IsInstalled)
            throw new FileNotFoundException("Le module de reconnaissance vocale n'est pas installé.", SpeechModel.FilePath);

        Progress?.Invoke(callId, "lecture de l'enregistrement", null);
        var audio = RecordingAudio.Load(record.RecordingPath!);
        if (!VoiceDictation.HasSpeech(audio.Mono))
        {
            _log.Info(Category, $"Appel {callId} : aucune parole dans l'enregistrement.");
            Save(callId, CallRecord.AiSkipped, null, null);
            return CallRecord.AiSkipped;
        }

        Progress?.Invoke(callId, "transcription", 0);
        var segments = await SpeechToText.SegmentsAsync(audio.Mono,
            fraction => Progress?.Invoke(callId, "transcription", fraction), cancel).ConfigureAwait(false);
        var transcript = CallTranscript.FromSegments(segments, audio);
        Save(callId, CallRecord.AiTranscribed, transcript.ToJson(), null);
        _log.Info(Category, $"Appel {callId} transcrit : {transcript.WordCount} mots.");

        if (!_settings().Summary || !SummaryModel.IsInstalled || transcript.IsEmpty)
            return CallRecord.AiTranscribed;
        Progress?.Invoke(callId, "résumé", null);
        try
        {
            var summary = await SummaryModel.SummarizeAsync(transcript.ToText(withTimes: false), _context(record), cancel).ConfigureAwait(false);
            if (summary.IsEmpty) return CallRecord.AiTranscribed;
            Save(callId, CallRecord.AiSummarized, null, summary.ToJson());
            return CallRecord.AiSummarized;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The transcript stays; only the summary is missing.
            _log.Warn(Category, $"Résumé de l'appel {callId} impossible.", ex);
            return CallRecord.AiTranscribed;
        }
    }

    private void Save(long callId, string status, string? transcriptJson, string? summaryJson)
    {
        try { _history.SetAi(callId, status, transcriptJson, summaryJson); }
        catch (Exception ex) { _log.Warn(Category, $"Résultat de l'analyse de l'appel {callId} non enregistré.", ex); }
    }

    /// <summary>Aucune frappe ni souris depuis quelques minutes (Windows ; ailleurs, toujours vrai).</summary>
    private static bool UserIdle()
    {
        try
        {
            var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
            if (!GetLastInputInfo(ref info)) return true;
            return (uint)Environment.TickCount - info.Time >= IdleAfter.TotalMilliseconds;
        }
        catch (Exception)
        {
            return true;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);
}
