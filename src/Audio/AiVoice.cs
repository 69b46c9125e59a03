/*
 * Turns text into 8 kHz sample arrays with a local neural voice engine run as a separate process,
 * and downloads that engine and its voice models on demand. AiVoice resolves a voice id and
 * applies the configured speed, pause and pronunciation substitutions. It then either reuses a WAV
 * cached under a hash of every synthesis input, or runs the engine and caches its output. When the
 * engine or model is missing, it asks AiVoiceSetup to fetch it and returns null so the caller uses
 * Windows voices. AiVoiceSetup runs one background task at a time that reads a JSON manifest,
 * downloads each file and checks it by size and SHA-256, and reports progress and errors through
 * locked shared state and events.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NAudio.Wave;
using TelephoneSip.Core;

namespace TelephoneSip.Audio;

/// <summary>Voix de synthèse locale de qualité naturelle (moteur Piper, voix du
/// projet en licence libre). C'est la voix préférée ; les voix Windows prennent
/// le relais tant qu'elle n'est pas téléchargée ou si elle échoue.</summary>
public sealed class AiVoiceInfo
{
    /// <summary>
    /// Key that callers store; Normalize maps any value not found here to DefaultVoice.
    /// </summary>
    public string Id = "";
    public string Label = "";
    public string Language = "fr";
    /// <summary>
    /// Speaker index inside a multi-speaker model; Run passes it to the engine only when it is
    /// above zero.
    /// </summary>
    public int Speaker;
    /// <summary>
    /// Base file name: ModelFile looks for this name plus .onnx and .onnx.json, and AiVoiceSetup
    /// saves downloads under it.
    /// </summary>
    public string Model = "";
    public string Licence = "";
    /// <summary>Les voix anglaises (Cori, Joe) ne sont pas proposées dans la liste.</summary>
    public bool Visible = true;
}

/// <summary>
/// All settings are static and process-wide and are guarded by Gate, so a Configure call affects
/// every later synthesis.
/// </summary>
public static class AiVoice
{
    /// <summary>
    /// Order matters: InfoOf falls back to Voices[0], IndexOf returns positions in this array, and
    /// VisibleVoices keeps this order.
    /// </summary>
    public static readonly AiVoiceInfo[] Voices =
    [
        new AiVoiceInfo
        {
            Id = "fr-femme",
            Label = "Voix de femme",
            Language = "fr",
            Model = "fr_FR-siwis-medium",
            Speaker = 0,
            Licence = "SIWIS, CC BY 4.0"
        },
        new AiVoiceInfo
        {
            Id = "fr-homme",
            Label = "Voix d'homme",
            Language = "fr",
            Model = "fr_FR-upmc-medium",
            Speaker = 1,
            Licence = "UPMC Pierre, CC BY-SA 4.0"
        },
        new AiVoiceInfo
        {
            Id = "en-femme",
            Label = "Voix de femme (anglais)",
            Language = "en",
            Model = "en_GB-cori-medium",
            Speaker = 0,
            Licence = "Cori, domaine public",
            Visible = false
        },
        new AiVoiceInfo
        {
            Id = "en-homme",
            Label = "Voix d'homme (anglais)",
            Language = "en",
            Model = "en_US-joe-medium",
            Speaker = 0,   // voix à un seul locuteur : 1 serait une erreur
            Licence = "Joe, CC0",
            Visible = false
        }
    ];

    /// <summary>
    /// Must match an Id in Voices, because Normalize returns it for every unknown value.
    /// </summary>
    public const string DefaultVoice = "fr-femme";
    /// <summary>
    /// These strings are the stored setting values; Configure, LengthScale and Silence treat any
    /// other string as normal.
    /// </summary>
    public const string SpeedSlow = "lente";
    public const string SpeedNormal = "normale";
    public const string SpeedFast = "rapide";
    public const string PauseShort = "courtes";
    public const string PauseNormal = "normales";
    public const string PauseLong = "longues";

    /// <summary>Longueur maximale d'un texte synthétisé.</summary>
    public const int MaxTextLength = 600;

    /// <summary>
    /// Returned by Run when the engine exceeds 90 seconds, and so becomes the fallback reason.
    /// </summary>
    const string TimeoutMessage = "délai dépassé";

    /// <summary>
    /// Guards Speed, Pause and Pronunciations, so Spoken never enumerates the dictionary while
    /// Configure rebuilds it.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Maps a written name to its spoken form; keys ignore case, so two entries that differ only in
    /// case collapse into the last one.
    /// </summary>
    static readonly Dictionary<string, string> Pronunciations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last reason passed to Warn; Fallback warns only when a new reason differs from this one, so
    /// a repeated failure is reported once.
    /// </summary>
    static string? _lastWarned;

    public static string Speed { get; private set; } = SpeedNormal;
    public static string Pause { get; private set; } = PauseNormal;

    /// <summary>Avertit (une fois par raison) quand la voix IA ne peut pas
    /// servir : l'appelant bascule alors sur la voix de Windows.</summary>
    public static Action<string, Exception?>? Warn { get; set; }

    /// <summary>Pourquoi les voix de Windows ont parlé (null quand la voix IA a servi).</summary>
    public static string? LastFallbackReason { get; private set; }

    /// <summary>Le moteur, à côté de l'exécutable quand l'installeur y est
    /// passé, sinon dans les données.</summary>
    public static string EngineDirectory
    {
        get
        {
            // Prefers an engine beside the executable when piper.exe exists there; otherwise uses
            // the data folder, which is where AiVoiceSetup extracts its download.
            string beside = Path.Combine(AppContext.BaseDirectory, "piper");
            return File.Exists(Path.Combine(beside, "piper.exe")) ? beside : AppPaths.PiperDirectory;
        }
    }
    public static string PiperExe => Path.Combine(EngineDirectory, "piper.exe");

    public static bool EngineInstalled => File.Exists(PiperExe);

    /// <summary>
    /// Cached WAV files are named by Hash, so one folder serves every voice and setting.
    /// </summary>
    static string CacheDirectory => Path.Combine(AppPaths.DataDirectory, "voix-ia");

    /// <summary>Identifiant connu : sinon la voix par défaut (« homme » → voix d'homme).</summary>
    public static string Normalize(string? voice)
    {
        // The bare value "homme" maps to the French male voice; null, empty and unknown ids give
        // DefaultVoice.
        if (voice == "homme") return "fr-homme";
        foreach (AiVoiceInfo v in Voices) if (v.Id == voice) return v.Id;
        return DefaultVoice;
    }

    public static AiVoiceInfo InfoOf(string? voice)
    {
        string id = Normalize(voice);
        // Normalize always yields a listed id, so the Voices[0] branch is reached only if
        // DefaultVoice were not in the array.
        return Array.Find(Voices, v => v.Id == id) ?? Voices[0];
    }

    /// <summary>
    /// Normalize runs for each element, and because it always yields a listed id, the result is -1
    /// only if DefaultVoice were not in Voices.
    /// </summary>
    public static int IndexOf(string? voice) =>
        Array.FindIndex(Voices, v => v.Id == Normalize(voice));

    /// <summary>Les voix offertes, dans l'ordre de la liste (dans l'ordre du tableau).</summary>
    public static AiVoiceInfo[] VisibleVoices => Array.FindAll(Voices, v => v.Visible);

    /// <summary>Le fichier .onnx de la voix, null s'il manque (il faut aussi
    /// le .onnx.json de configuration).</summary>
    public static string? ModelFile(string? voice)
    {
        AiVoiceInfo info = InfoOf(voice);
        // The engine's own voices folder is checked first, then the download folder; when the
        // engine is not beside the executable, both paths are the same.
        foreach (string directory in new[]
        {
            Path.Combine(EngineDirectory, "voices"),
            Path.Combine(AppPaths.PiperDirectory, "voices")
        })
        {
            string file = Path.Combine(directory, info.Model + ".onnx");
            // A model counts only when its .onnx.json config sits beside it; AiVoiceSetup moves
            // the config into place before the model.
            if (File.Exists(file) && File.Exists(file + ".json")) return file;
        }
        return null;
    }

    public static bool IsReady(string? voice) => EngineInstalled && ModelFile(voice) is not null;

    public static string Signature(string? voice)
    {
        AiVoiceInfo info = InfoOf(voice);
        // Gives "sapi" when the AI voice can't be used; otherwise the string changes whenever
        // model, speaker, speed or pause would change the audio. Example: fr-homme at normal
        // settings gives ia:fr_FR-upmc-medium|1|1.1|0.5.
        if (!IsReady(info.Id)) return "sapi";
        return "ia:" + info.Model + "|" + info.Speaker.ToString() + "|" +
            LengthScale(Speed).ToString(CultureInfo.InvariantCulture) + "|" +
            Silence(Pause).ToString(CultureInfo.InvariantCulture);
    }

    public static void Configure(string speed, string pause, IEnumerable<(string Written, string Sounded)> names)
    {
        lock (Gate)
        {
            // Unknown speed or pause strings fall back to the normal values.
            Speed = speed == SpeedSlow || speed == SpeedFast ? speed : SpeedNormal;
            Pause = pause == PauseShort || pause == PauseLong ? pause : PauseNormal;
            // The dictionary is rebuilt from scratch, so names dropped from the list stop being
            // replaced.
            Pronunciations.Clear();
            foreach ((string written, string sounded) in names)
            {
                // Skips blank entries and entries whose trimmed forms are identical; a later entry
                // with the same written form, ignoring case, overwrites an earlier one.
                if (!string.IsNullOrWhiteSpace(written) && !string.IsNullOrWhiteSpace(sounded) && written.Trim() != sounded.Trim())
                    Pronunciations[written.Trim()] = sounded.Trim();
            }
        }
        // Pruning runs outside the lock, and its file errors are swallowed so configuration never
        // fails because of the cache.
        try { PruneCache(); } catch { }
    }

    /// <summary>Texte tel qu'il sera prononcé : tronqué à <see cref="MaxTextLength"/>
    /// caractères, les noms propres remplacés par leur prononciation.</summary>
    public static string Spoken(string? text)
    {
        string spoken = (text ?? "").Trim();
        // Truncation comes before substitution, so a replacement longer than its name can push the
        // result past MaxTextLength; a 700-character text is first cut to its first 600
        // characters.
        if (spoken.Length > MaxTextLength) spoken = spoken[..MaxTextLength];
        lock (Gate)
        {
            // Each name matches only as a whole word, ignoring case: the lookarounds reject a
            // letter or digit on either side, so with "Lee" → "Li", "Lee." is replaced but "Leeds"
            // is not. "$" is doubled so the replacement is inserted literally, and entries apply
            // in turn, so a later entry can rewrite an earlier one's output.
            foreach (KeyValuePair<string, string> name in Pronunciations)
                spoken = Regex.Replace(spoken,
                    "(?<![\\p{L}\\p{N}])" + Regex.Escape(name.Key) + "(?![\\p{L}\\p{N}])",
                    name.Value.Replace("$", "$$"), RegexOptions.IgnoreCase);
        }
        return spoken;
    }

    /// <summary>
    /// Engine length scale, where a larger value means slower speech: slow gives 1.25, fast 0.95,
    /// and anything else 1.1.
    /// </summary>
    static double LengthScale(string speed) => speed switch
    {
        SpeedSlow => 1.25,
        SpeedFast => 0.95,
        _ => 1.1
    };

    /// <summary>
    /// Seconds of silence the engine puts between sentences.
    /// </summary>
    static double Silence(string pause) => pause switch
    {
        PauseShort => 0.25,
        PauseLong => 0.9,
        _ => 0.5
    };

    /// <summary>
    /// Uses the speed and pause last set by Configure.
    /// </summary>
    public static short[]? TrySynthesize(string? text, string? voice) => TrySynthesize(text, voice, Speed, Pause);

    /// <summary>Synthétise ce texte en échantillons 8 kHz (format des messages) :
    /// vide si le texte est vide, null si la voix n'est pas disponible.</summary>
    public static short[]? TrySynthesize(string? text, string? voice, string speed, string pause)
    {
        string spoken = Spoken(text);
        // Blank text gives an empty array, not null, so it is neither treated as a fallback nor
        // sent to the engine.
        if (spoken.Length == 0) return [];

        AiVoiceInfo info = InfoOf(voice);
        // ModelFile is consulted only when the engine exists, so a missing engine also counts as
        // an absent voice.
        string? modelFile = EngineInstalled ? ModelFile(info.Id) : null;
        if (modelFile is null)
        {
            // Voix absente de l'ordinateur : on demande le téléchargement,
            // et entre-temps les voix de Windows (jamais d'erreur pour l'appelant).
            AiVoiceSetup.Request(info.Id);
            // Request queues the voice; a status that holds a percentage is replaced by a fixed
            // text, so the reason does not change at each percent step and Fallback warns once.
            string status = AiVoiceSetup.StatusFor(info.Id);
            return Fallback(status.Contains('%') ? "voix IA en cours de téléchargement" : status);
        }
        double length = LengthScale(speed), silence = Silence(pause);
        // The cache key is the SHA-1 of the spoken text, model, speaker, length scale and silence
        // joined by newlines, so changing any of them, or the pronunciation list, selects a
        // different file.
        string key = Hash(string.Join("\n",
            spoken,
            info.Model,
            info.Speaker.ToString(CultureInfo.InvariantCulture),
            length.ToString(CultureInfo.InvariantCulture),
            silence.ToString(CultureInfo.InvariantCulture)));
        string cached = Path.Combine(CacheDirectory, key + ".wav");
        try
        {
            if (File.Exists(cached))
            {
                short[] heard = VoicemailGreeting.LoadWavAs8k(cached);
                // Refreshing the write time on each read keeps an entry in use from being deleted
                // by PruneCache's 90-day rule.
                File.SetLastWriteTimeUtc(cached, DateTime.UtcNow);
                LastFallbackReason = null;
                return heard;
            }
        }
        catch { }

        // Each run writes to its own GUID-named temp file, which the finally block deletes whether
        // or not synthesis worked.
        string temporary = Path.Combine(Path.GetTempPath(), "allodesk-voix-" + Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            string error = Run(spoken, modelFile, info.Speaker, length, silence, temporary);
            // An empty string from Run means success; any other string becomes the fallback
            // reason.
            if (error.Length > 0) return Fallback(error);
            short[] samples = VoicemailGreeting.LoadWavAs8k(temporary);
            if (samples.Length == 0) return Fallback("fichier audio vide");
            try
            {
                Directory.CreateDirectory(CacheDirectory);
                // The cache holds the converted 8 kHz samples, not the engine's raw output; write
                // errors are ignored because the samples are already in hand.
                File.WriteAllBytes(cached, VoicemailGreeting.ToWavBytes(samples));
            }
            catch { }
            LastFallbackReason = null;
            return samples;
        }
        catch (Exception ex)
        {
            // Exceptions from starting the process or decoding the WAV become a fallback, so
            // callers get null instead of an exception.
            return Fallback(ex.Message, ex);
        }
        finally
        {
            try { File.Delete(temporary); } catch { }
        }
    }

    static short[]? Fallback(string reason, Exception? ex = null)
    {
        // Returns null in every case. _lastWarned is not reset after a success, so the same
        // failure coming back later is not reported again.
        LastFallbackReason = reason;
        if (!string.Equals(_lastWarned, reason, StringComparison.Ordinal))
        {
            _lastWarned = reason;
            Warn?.Invoke("Voix IA locale indisponible, voix Windows utilisée : " + reason, ex);
        }
        return null;
    }

    /// <summary>Lance Piper (texte sur une seule ligne, sur l'entrée standard) et
    /// attend le WAV, au plus 90 s. Chaîne vide si tout s'est bien passé, sinon le message.</summary>
    static string Run(string text, string modelFile, int speaker, double lengthScale, double silence, string output)
    {
        // Standard output and error are both redirected and read asynchronously, so the engine
        // can't stall on a full pipe; error text is kept for the failure message.
        ProcessStartInfo info = new()
        {
            FileName = PiperExe,
            WorkingDirectory = EngineDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false)
        };
        // ArgumentList passes each value as one argument, so paths containing spaces need no
        // quoting.
        info.ArgumentList.Add("--model");
        info.ArgumentList.Add(modelFile);
        info.ArgumentList.Add("--output_file");
        info.ArgumentList.Add(output);
        info.ArgumentList.Add("--length_scale");
        info.ArgumentList.Add(lengthScale.ToString(CultureInfo.InvariantCulture));
        info.ArgumentList.Add("--sentence_silence");
        info.ArgumentList.Add(silence.ToString(CultureInfo.InvariantCulture));
        // Speaker 0 adds no speaker option, which is what single-speaker models need.
        if (speaker > 0)
        {
            info.ArgumentList.Add("--speaker");
            info.ArgumentList.Add(speaker.ToString(CultureInfo.InvariantCulture));
        }
        using Process process = Process.Start(info) ?? throw new InvalidOperationException("Piper ne démarre pas.");
        StringBuilder stderr = new();
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) stderr.AppendLine(e.Data); };
        process.BeginErrorReadLine();
        // Standard output is drained but its content is discarded.
        process.BeginOutputReadLine();
        // Line breaks become spaces so the whole text reaches the engine as one line; closing the
        // input marks its end.
        process.StandardInput.Write(text.Replace("\r", " ").Replace("\n", " "));
        process.StandardInput.Close();
        // After 90 seconds the whole process tree is killed and the timeout message is returned.
        if (!process.WaitForExit(90000))
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            return TimeoutMessage;
        }
        // The untimed wait also waits for the asynchronous error reading to finish, so stderr is
        // complete before it is read below.
        process.WaitForExit();
        if (process.ExitCode != 0 || !File.Exists(output))
        {
            string detail = stderr.ToString();
            int marker = detail.IndexOf("[error]", StringComparison.Ordinal);
            // Keeps the text after the first "[error]" marker, or "code N" with the exit code when
            // there is none, which includes "code 0" when exit was clean but no file appeared; the
            // result is cut to 160 characters.
            detail = marker >= 0 ? detail[(marker + 7)..].Trim() : "code " + process.ExitCode.ToString();
            return detail.Length > 160 ? detail[..160] : detail;
        }
        return "";
    }

    static string Hash(string value)
    {
        // Lowercase hex SHA-1, 40 characters, used as the cache file name.
        byte[] bytes = SHA1.HashData(Encoding.UTF8.GetBytes(value));
        StringBuilder builder = new(bytes.Length * 2);
        foreach (byte item in bytes) builder.Append(item.ToString("x2"));
        return builder.ToString();
    }

    /// <summary>Supprime du cache ce qui n'a pas été relu depuis 90 jours.</summary>
    static void PruneCache()
    {
        if (!Directory.Exists(CacheDirectory)) return;
        // Anything not written or read back through the cache in the last 90 days is removed.
        DateTime expired = DateTime.UtcNow.AddDays(-90);
        foreach (string file in Directory.GetFiles(CacheDirectory, "*.wav"))
            if (File.GetLastWriteTimeUtc(file) < expired) File.Delete(file);
    }
}

/// <summary>Téléchargement du moteur et des voix (Piper, modèles en licence libre),
/// d'après la liste publiée par le serveur AlloDesk. En attendant, les voix de Windows
/// prennent le relais. Chaque fichier est vérifié (taille et SHA-256 annoncés dans la liste).</summary>
public static class AiVoiceSetup
{
    /// <summary>
    /// Files named in the manifest are resolved against the folder of this address.
    /// </summary>
    public const string ManifestUrl = "https://telechargements.example/download/ia/voix.json";

    /// <summary>
    /// Guards every mutable field below; downloads themselves run outside the lock.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Voices requested but not yet installed; a voice is removed after a successful install.
    /// </summary>
    static readonly HashSet<string> Wanted = new();
    /// <summary>
    /// Last failure message per voice; the download loop skips a voice found here until a new run
    /// clears the dictionary.
    /// </summary>
    static readonly Dictionary<string, string> Errors = new();
    /// <summary>
    /// Start of the ten-minute pause during which Request starts no new run.
    /// </summary>
    static DateTime _lastFailure = DateTime.MinValue;
    /// <summary>
    /// Not null while a run is in progress, which keeps at most one download task alive.
    /// </summary>
    static Task? _running;
    /// <summary>
    /// Voice id being downloaded, or "moteur" while the engine archive downloads.
    /// </summary>
    static string? _progressVoice;
    static double _progress;
    /// <summary>
    /// Set when the manifest's "actif" flag is false.
    /// </summary>
    static bool _disabled;

    public static event Action? StatusChanged;
    /// <summary>
    /// Raised at the end of a run that installed the engine or at least one voice, on the
    /// background thread.
    /// </summary>
    public static event Action? Installed;

    static string Manifest
    {
        get
        {
            // An environment variable, when set and not empty, replaces the built-in manifest
            // address.
            string? configured = Environment.GetEnvironmentVariable("ALLODESK_IA_MANIFEST");
            return string.IsNullOrEmpty(configured) ? ManifestUrl : configured;
        }
    }

    public static void Request(string? voice)
    {
        string id = AiVoice.Normalize(voice);
        lock (Gate)
        {
            // Nothing is queued when the voice is ready, or in demo mode unless the manifest
            // override is set; && binds before ||.
            if (AiVoice.IsReady(id) || AppPaths.IsDemo && Environment.GetEnvironmentVariable("ALLODESK_IA_MANIFEST") is null)
                return;
            Wanted.Add(id);
            // The voice stays queued even when no run starts: a running task picks it up in its
            // loop, and otherwise a later Request after the pause starts one.
            if (_running is not null || DateTime.UtcNow - _lastFailure < TimeSpan.FromMinutes(10))
                return;
            // Clearing errors lets voices that failed before be retried in the new run.
            Errors.Clear();
            _running = Task.Run(RunAsync);
        }
    }

    public static string StatusFor(string? voice)
    {
        string id = AiVoice.Normalize(voice);
        if (AiVoice.IsReady(id)) return "Voix prête sur cet ordinateur.";
        lock (Gate)
        {
            if (_disabled)
                return "téléchargement de la voix IA désactivé par le serveur AlloDesk : voix de Windows utilisée";
            // Engine progress is shown for every voice, since none can speak without the engine;
            // _progress 0.42 shows as "42 %".
            if (_running is not null && (_progressVoice == id || _progressVoice == "moteur"))
                return (_progressVoice == "moteur" ? "Téléchargement du moteur de voix IA" : "Téléchargement de la voix") +
                    "… " + Math.Round(_progress * 100).ToString() + " %";
            if (_running is not null)
                return "Téléchargement en file d'attente…";
            if (Errors.TryGetValue(id, out string? error))
                return "téléchargement impossible (" + error + ") : voix de Windows en attendant, nouvel essai plus tard";
        }
        return "voix IA pas encore téléchargée (environ 60 à 80 Mo, automatique à la première utilisation) : voix de Windows en attendant";
    }

    /// <summary>
    /// Steps run in order: fetch the manifest within 30 seconds, honour its "actif" flag, install
    /// the engine if it is missing, then download queued voices one at a time.
    /// </summary>
    static async Task RunAsync()
    {
        bool installedSomething = false;
        try
        {
            using HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("AlloDesk");
            http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using CancellationTokenSource manifestTimeout = new(TimeSpan.FromSeconds(30));
            string text = await http.GetStringAsync(Manifest, manifestTimeout.Token).ConfigureAwait(false);
            using JsonDocument doc = JsonDocument.Parse(text);
            JsonElement root = doc.RootElement;

            // A missing "actif" property counts as active; only an explicit JSON false disables
            // downloads.
            bool active = !root.TryGetProperty("actif", out JsonElement flag) || flag.ValueKind != JsonValueKind.False;
            lock (Gate) _disabled = !active;
            if (!active)
            {
                AiVoice.Warn?.Invoke("Voix IA locale : téléchargement désactivé par le serveur AlloDesk.", null);
                Notify();
                return;
            }

            string baseUrl = Manifest[..(Manifest.LastIndexOf('/') + 1)];
            Directory.CreateDirectory(AppPaths.PiperDirectory);
            // The archive is downloaded as a .part file, checked, extracted over existing files
            // and deleted; skipped entirely when an engine already sits beside the executable.
            if (!AiVoice.EngineInstalled)
            {
                JsonElement engine = root.GetProperty("moteur");
                SetProgress("moteur", 0);
                string zip = Path.Combine(AppPaths.PiperDirectory, "moteur.zip.part");
                await DownloadAsync(http, baseUrl + engine.GetProperty("fichier").GetString(), zip,
                    engine.GetProperty("taille").GetInt64(), engine.GetProperty("sha256").GetString() ?? "", "moteur").ConfigureAwait(false);
                ZipFile.ExtractToDirectory(zip, AppPaths.PiperDirectory, true);
                File.Delete(zip);
                // A failure here reaches the outer catch, which marks every queued voice as
                // failed.
                if (!AiVoice.EngineInstalled) throw new InvalidDataException("archive du moteur sans piper.exe");
                installedSomething = true;
            }

            // Each pass picks one voice under the lock and downloads it outside the lock; the loop
            // ends when every queued voice is ready or has an error, so voices requested during
            // the run are included.
            while (true)
            {
                string? voice = null;
                lock (Gate)
                {
                    foreach (string wanted in Wanted)
                    {
                        if (!AiVoice.IsReady(wanted) && !Errors.ContainsKey(wanted))
                        {
                            voice = wanted;
                            break;
                        }
                    }
                }
                if (voice is null) break;

                try
                {
                    AiVoiceInfo info = AiVoice.InfoOf(voice);
                    JsonElement? entry = null;
                    foreach (JsonElement item in root.GetProperty("voix").EnumerateArray())
                        if (item.GetProperty("id").GetString() == voice) entry = item;
                    if (entry is null) throw new InvalidDataException("voix absente de la liste du serveur");

                    string directory = Path.Combine(AppPaths.PiperDirectory, "voices");
                    Directory.CreateDirectory(directory);
                    string model = Path.Combine(directory, info.Model + ".onnx");
                    SetProgress(voice, 0);
                    JsonElement listed = entry.Value;
                    // Config and model arrive as .part files; the config is moved first, so
                    // ModelFile, which needs both, reports the voice only once the model itself is
                    // in place.
                    await DownloadAsync(http, baseUrl + listed.GetProperty("json").GetString(), model + ".json.part",
                        listed.GetProperty("json_taille").GetInt64(), listed.GetProperty("json_sha256").GetString() ?? "", null).ConfigureAwait(false);
                    await DownloadAsync(http, baseUrl + listed.GetProperty("fichier").GetString(), model + ".part",
                        listed.GetProperty("taille").GetInt64(), listed.GetProperty("sha256").GetString() ?? "", voice).ConfigureAwait(false);
                    File.Move(model + ".json.part", model + ".json", true);
                    File.Move(model + ".part", model, true);
                    installedSomething = true;
                    lock (Gate) Wanted.Remove(voice);
                }
                catch (Exception ex)
                {
                    lock (Gate)
                    {
                        // A per-voice failure records its message and starts the retry pause, and
                        // the loop moves on to the other voices.
                        Errors[voice] = ex.Message;
                        _lastFailure = DateTime.UtcNow;
                    }
                    AiVoice.Warn?.Invoke("Voix IA « " + voice + " » : téléchargement impossible.", ex);
                }
            }
        }
        catch (Exception ex)
        {
            lock (Gate)
            {
                _lastFailure = DateTime.UtcNow;
                // A failure before or outside the voice loop, such as the manifest or engine step,
                // marks every queued voice as failed.
                foreach (string wanted in Wanted) Errors[wanted] = ex.Message;
            }
            AiVoice.Warn?.Invoke("Voix IA locale : téléchargement impossible.", ex);
        }
        finally
        {
            lock (Gate)
            {
                // Clearing _running lets the next Request start a run.
                _running = null;
                _progressVoice = null;
            }
            Notify();
            if (installedSomething) Installed?.Invoke();
        }

        lock (Gate)
        {
            // Keys are copied because removing entries while enumerating the dictionary would
            // throw; voices that became ready lose their stale error.
            foreach (string key in new List<string>(Errors.Keys))
                if (AiVoice.IsReady(key)) Errors.Remove(key);
        }
    }

    /// <summary>
    /// Streams the response to the target while hashing it, then requires the exact announced size
    /// and a SHA-256 hex match that ignores case; on any failure the partial file is deleted and
    /// the exception rethrown.
    /// </summary>
    static async Task DownloadAsync(HttpClient http, string url, string target, long size, string sha256, string? progressKey)
    {
        try
        {
            using HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long done = 0;
            await using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            await using (FileStream file = new(target, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
            {
                byte[] buffer = new byte[65536];
                int read;
                while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                    hash.AppendData(buffer, 0, read);
                    done += read;
                    // Checked per chunk, so an oversized download stops early instead of filling
                    // the disk.
                    if (done > size) throw new InvalidDataException("fichier plus gros qu'annoncé");
                    // Fraction done: 30 MB received out of 60 MB gives 0.5.
                    if (progressKey is not null) SetProgress(progressKey, (double)done / size);
                }
            }
            if (done != size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("fichier reçu incomplet ou modifié");
        }
        catch
        {
            try { File.Delete(target); } catch { }
            throw;
        }
    }

    static void SetProgress(string key, double value)
    {
        bool changed;
        lock (Gate)
        {
            // An event is raised only when the key changes, the value moves by at least 0.02, or
            // the file completes, which means about 50 events per file.
            changed = _progressVoice != key || Math.Abs(value - _progress) >= 0.02 || value >= 1;
            _progressVoice = key;
            _progress = value;
        }
        if (changed) Notify();
    }

    static void Notify()
    {
        // Handler exceptions are swallowed so a failing subscriber cannot abort the download task.
        try { StatusChanged?.Invoke(); } catch { }
    }
}
