/*
 * Shows one call from the history: a header built from the record, an audio player for the
 * recording, the transcript lines with search and per-line correction, and the summary with its
 * actions and attention points, which can be edited. The transcript and summary are parsed from
 * the record's JSON once in the constructor, and the window edits those objects in place. Every
 * save writes the JSON back onto the record, stores it through the history repository's SetAi,
 * sets HasChanges and raises Changed. Playback opens the reader as soon as the window opens but
 * creates the audio output only on the first Play click, and StopPlayer releases both when the
 * window closes.
 */
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.Wave;
using TelephoneSip.Ai;
using TelephoneSip.Data;

namespace TelephoneSip.UI;

/// <summary>
/// Le résumé de l'appel, avec ce qui en découle (à faire, points d'attention), et la
/// retranscription, qu'on peut rechercher et corriger. Rien ici ne demande
/// d'aller voir ailleurs : on lit, on recherche, on corrige, on copie, on rappelle.
/// </summary>
public partial class ConversationWindow : Window
{
    readonly CallRecord _record;
    readonly CallHistoryRepository _history;
    readonly CallTranscript _transcript;
    CallSummary _summary;
    /// <summary>
    /// One wrapper per transcript line, built in transcript order; it is the full list the search
    /// filters and restores.
    /// </summary>
    readonly List<ConversationLine> _lines;
    /// <summary>
    /// While playing, each tick copies the reader position into the slider and position text.
    /// </summary>
    readonly DispatcherTimer _playTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    MediaFoundationReader? _reader;
    WasapiOut? _output;
    /// <summary>
    /// True while the slider thumb is dragged, so timer updates don't pull the thumb away from the
    /// user.
    /// </summary>
    bool _seeking;
    bool _changed;

    public ConversationWindow(CallRecord record, CallHistoryRepository history, bool focusSummary)
    {
        InitializeComponent();
        _record = record;
        _history = history;
        // A missing or unreadable JSON gives null here, which falls back to an empty transcript,
        // and the same happens for the summary below.
        _transcript = CallTranscript.FromJson(record.TranscriptJson) ?? new CallTranscript();
        _summary = CallSummary.FromJson(record.SummaryJson) ?? new CallSummary();
        _lines = _transcript.Lines.Select(l => new ConversationLine(l)).ToList();

        Title = "Conversation · " + record.DisplayText;
        WhoText.Text = record.DisplayText;
        var name = record.KnownName;
        // Takes the first letter of at most two words, upper-cased, so "jean paul martin" gives
        // "JP"; an empty name gives no letters and the text below falls back to "CO".
        var initials = new string(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])).ToArray());
        InitialsText.Text = initials.Length > 0 ? initials : "CO";
        if (record.Avatar != null)
        {
            AvatarBrush.ImageSource = record.Avatar;
            AvatarDisc.Visibility = Visibility.Visible;
        }

        // Replaces the header text set above with the known name, or with the number when there is
        // no name.
        WhoText.Text = name.Length > 0 ? name : record.NumberText;
        var when = record.StartedAt.LocalDateTime.ToString("dddd d MMMM yyyy 'à' HH:mm", CultureInfo.GetCultureInfo("fr-FR"));
        var duration = record.DurationSeconds;
        // The number is repeated here only when the header shows a name. A duration of 125 s
        // prints "2 min 05 s" and 45 s prints "45 s".
        WhenText.Text = (WhoText.Text == record.NumberText ? "" : record.NumberText + " · ")
            + (record.CallType == "sortant" ? "Sortant" : "Entrant")
            + " · " + char.ToUpperInvariant(when[0]) + when[1..]
            + " · " + (duration >= 60 ? duration / 60 + " min " + (duration % 60).ToString("00") + " s" : duration + " s");

        LinesList.ItemsSource = _lines;
        CopyTranscriptButton.Visibility = _transcript.IsEmpty ? Visibility.Collapsed : Visibility.Visible;
        RefreshTranscriptTitle();
        ShowSummary();

        // Le lecteur : seulement s'il y a quelque chose à écouter.
        PlayerBar.Visibility = Visibility.Collapsed;
        // The reader is opened now only to show the total duration; if it can't be opened, the
        // player bar simply stays hidden.
        if (record.HasRecording && File.Exists(record.RecordingPath))
        {
            try
            {
                _reader = new MediaFoundationReader(record.RecordingPath);
                // Math.Max(1, …) keeps the slider range positive even for a recording that reports
                // zero length.
                PositionSlider.Maximum = Math.Max(1, _reader.TotalTime.TotalSeconds);
                DurationText.Text = Format(_reader.TotalTime);
                PlayerBar.Visibility = Visibility.Visible;
            }
            catch (Exception)
            {
                _reader?.Dispose();
                _reader = null;
            }
        }

        _playTimer.Tick += (_, _) => RefreshPlayer();

        // « 🤖 Résumé » : on arrive directement sur le résumé.
        if (focusSummary) SummaryPanel.Focus();
    }

    /// <summary>La fenêtre a changé quelque chose (résumé ou transcription) : la liste se rafraîchit.</summary>
    public event Action? Changed;

    /// <summary>L'utilisateur veut rappeler ce numéro : la fenêtre se ferme, l'appel part.</summary>
    public event Action<string>? CallRequested;

    /// <summary>… ou noter ce client.</summary>
    public event Action<CallRecord>? NoteRequested;

    /// <summary>Vrai si le résumé ou la transcription ont été modifiés.</summary>
    public bool HasChanges => _changed;

    /// <summary>
    /// Toggles play and pause. The first click creates the WASAPI output on the existing reader, or
    /// opens the file again if the reader was released; any failure becomes a warning box.
    /// </summary>
    void OnPlayClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_output == null)
            {
                _reader ??= new MediaFoundationReader(_record.RecordingPath);
                _output = new WasapiOut();
                _output.Init(_reader);
                // The stop event is posted back through the Dispatcher so the handler can touch
                // the controls.
                _output.PlaybackStopped += (_, _) => Dispatcher.BeginInvoke(() =>
                {
                    // Fini : on recule à zéro, comme un bouton de lecteur.
                    if (_reader != null && _output != null && _reader.CurrentTime >= _reader.TotalTime - TimeSpan.FromMilliseconds(300))
                        _reader.CurrentTime = TimeSpan.Zero;
                    // The position is rewound only when it is within 300 ms of the end; otherwise
                    // it is kept, and in both cases the icon returns to Play.
                    PlayIcon.Data = (Geometry)FindResource("Icon.Play");
                    RefreshPlayer();
                });
                PositionSlider.Maximum = Math.Max(1, _reader.TotalTime.TotalSeconds);
                DurationText.Text = Format(_reader.TotalTime);
            }

            if (_output.PlaybackState == PlaybackState.Playing)
            {
                _output.Pause();
                PlayIcon.Data = (Geometry)FindResource("Icon.Play");
                _playTimer.Stop();
            }
            else
            {
                _output.Play();
                PlayIcon.Data = (Geometry)FindResource("Icon.Pause");
                _playTimer.Start();
            }
        }
        catch (Exception ex)
        {
            MessageWindow.Info(this, "Lecture impossible", ex.Message, warning: true);
        }
    }

    void RefreshPlayer()
    {
        if (_reader == null || _seeking) return;
        // Skipped during a drag. The value is clamped to Maximum because the reader can report a
        // time slightly past the rounded range.
        PositionSlider.Value = Math.Min(PositionSlider.Maximum, _reader.CurrentTime.TotalSeconds);
        PositionText.Text = Format(_reader.CurrentTime);
    }

    void OnSeekStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) => _seeking = true;

    void OnSeekCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        _seeking = false;
        Seek(PositionSlider.Value);
    }

    /// <summary>
    /// While dragging, only the text follows the thumb. Otherwise a jump of more than 1.5 s, such
    /// as a click on the track, is applied as a seek. Timer updates leave a gap near 0 from the
    /// reader time, so they never seek back onto themselves.
    /// </summary>
    void OnSeekValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_seeking) PositionText.Text = Format(TimeSpan.FromSeconds(e.NewValue));
        else if (_reader != null && Math.Abs(e.NewValue - _reader.CurrentTime.TotalSeconds) > 1.5) Seek(e.NewValue);
    }

    void Seek(double seconds)
    {
        if (_reader == null) return;
        // Clamps to [0, total]: -3 becomes 0, and a request past the end becomes the total
        // duration.
        _reader.CurrentTime = TimeSpan.FromSeconds(Math.Max(0, Math.Min(_reader.TotalTime.TotalSeconds, seconds)));
        PositionText.Text = Format(_reader.CurrentTime);
    }

    /// <summary>
    /// 65 s gives "1:05"; 3725 s gives "1:02:05".
    /// </summary>
    static string Format(TimeSpan time) => time.TotalHours >= 1 ? time.ToString("h\\:mm\\:ss") : time.ToString("m\\:ss");

    void StopPlayer()
    {
        _playTimer.Stop();
        // Teardown errors are ignored, and the fields are cleared afterwards so later refreshes
        // and seeks return early.
        try { _output?.Stop(); _output?.Dispose(); _reader?.Dispose(); }
        catch (Exception) { }
        _output = null;
        _reader = null;
    }

    void OnClosed(object sender, EventArgs e) => StopPlayer();

    void RefreshTranscriptTitle()
    {
        var query = SearchBox.Text.Trim();
        if (query.Length > 0)
        {
            // Reads the count of the list being shown, so it must run after ItemsSource has been
            // replaced, as OnSearchChanged does. No match leaves the plain title while NoMatchText
            // explains it.
            var count = LinesList.Items.Count;
            TranscriptTitle.Text = count switch { 0 => "Transcription", 1 => "1 phrase trouvée", _ => count + " phrases trouvées" };
        }
        else
        {
            TranscriptTitle.Text = _transcript.IsEmpty ? "Transcription indisponible"
                : "Transcription · " + _transcript.WordCount + " mots" + (_transcript.Attributed ? "" : " · voix non attribuées");
        }
    }

    // ===== Rechercher dans la transcription ==================================================

    void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        var query = SearchBox.Text.Trim();
        // An empty query restores the full list itself. Otherwise a line matches on its text or
        // its speaker label, ignoring case in the current culture.
        var matching = query.Length == 0
            ? _lines
            : _lines.Where(l => l.Text.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                             || l.SpeakerLabel.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();
        LinesList.ItemsSource = matching;
        NoMatchText.Visibility = query.Length > 0 && matching.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshTranscriptTitle();
    }

    // ===== Corriger une phrase — le transcript reste vrai ===================================

    static ConversationLine? LineOf(object sender) => (sender as FrameworkElement)?.DataContext as ConversationLine;

    /// <summary>
    /// EditText is a separate copy, so Cancel drops the typed text and Text stays as it was.
    /// </summary>
    void OnEditLineClick(object sender, RoutedEventArgs e)
    {
        if (LineOf(sender) is { } line)
        {
            line.EditText = line.Text;
            line.IsEditing = true;
        }
    }

    void OnCancelLineClick(object sender, RoutedEventArgs e)
    {
        if (LineOf(sender) is { } line) line.IsEditing = false;
    }

    void OnSaveLineClick(object sender, RoutedEventArgs e)
    {
        if (LineOf(sender) is not { } edited) return;
        // The trimmed text goes into the line's Line object; Refresh redraws the row and
        // SaveTranscript stores the whole transcript.
        edited.Line.Text = edited.EditText.Trim();
        edited.IsEditing = false;
        edited.Refresh();
        SaveTranscript();
    }

    void OnSwapSpeakerClick(object sender, RoutedEventArgs e)
    {
        if (LineOf(sender) is not { } line) return;
        // Flips the line between "vous" and "interlocuteur". Marking the transcript as attributed
        // drops "voix non attribuées" from the title.
        line.Line.Speaker = line.IsMe ? "interlocuteur" : "vous";
        _transcript.Attributed = true;
        line.Refresh();
        SaveTranscript();
    }

    void SaveTranscript()
    {
        try
        {
            _record.TranscriptJson = _transcript.ToJson();
            // Keeps the record's current AI status, or "transcrit" when it has none, and passes
            // null in the summary slot, the opposite of the summary save.
            _history.SetAi(_record.Id, _record.AiStatus ?? "transcrit", _record.TranscriptJson, null);
            RefreshTranscriptTitle();
            _changed = true;
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            MessageWindow.Info(this, "Enregistrement impossible", ex.Message, warning: true);
        }
    }

    void OnCopyClick(object sender, RoutedEventArgs e) => Copy(_transcript.ToText(withTimes: true), CopyTranscriptButton);

    // ===== Le résumé, son corrigé et ses actions ============================================

    void ShowSummary()
    {
        // Also resets the panel to read mode, which is how Cancel throws away whatever is in the
        // edit boxes.
        var hasSummary = !_summary.IsEmpty;
        SummaryText.Text = _summary.Text;
        ActionsList.ItemsSource = _summary.Actions.Select(a => a.Text).ToList();
        ActionsTitle.Visibility = _summary.Actions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        AttentionList.ItemsSource = _summary.Attention.ToList();
        AttentionTitle.Visibility = _summary.Attention.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        NoSummaryText.Visibility = hasSummary ? Visibility.Collapsed : Visibility.Visible;
        CopySummaryButton.Visibility = hasSummary ? Visibility.Visible : Visibility.Collapsed;
        SummaryRead.Visibility = Visibility.Visible;
        SummaryEdit.Visibility = Visibility.Collapsed;
        EditSummaryButton.Visibility = Visibility.Visible;
    }

    void OnEditSummaryClick(object sender, RoutedEventArgs e)
    {
        SummaryEditBox.Text = _summary.Text;
        // Each action is shown as its Text, one per line, which the save parses back.
        ActionsEditBox.Text = string.Join(Environment.NewLine, _summary.Actions.Select(a => a.Text));
        AttentionEditBox.Text = string.Join(Environment.NewLine, _summary.Attention);
        SummaryRead.Visibility = Visibility.Collapsed;
        SummaryEdit.Visibility = Visibility.Visible;
        EditSummaryButton.Visibility = Visibility.Collapsed;
        SummaryEditBox.Focus();
    }

    void OnCancelSummaryClick(object sender, RoutedEventArgs e) => ShowSummary();

    void OnSaveSummaryClick(object sender, RoutedEventArgs e)
    {
        var edited = new CallSummary { Text = SummaryEditBox.Text.Trim(), Model = _summary.Model };
        // Splitting on '\n' is enough for Windows line ends because Trim removes the leftover
        // '\r'; leading bullets and dashes are stripped too.
        foreach (var line in ActionsEditBox.Text.Split('\n'))
        {
            // Ce qu'on tape revient en liste : « quoi (qui, quand) » redevient structuré.
            var clean = line.Trim().TrimStart('•', '-', ' ');
            if (clean.Length == 0) continue;
            // A final parenthesis becomes who and when: "- Send quote (sales, Monday)" gives What
            // "Send quote", Who "sales" and When "Monday". Only the first comma splits, so
            // "(sales, Monday, 10h)" gives When "Monday, 10h". A line without one is only What.
            var match = System.Text.RegularExpressions.Regex.Match(clean, @"^(.*?)\s*\(([^()]*)\)\s*$");
            if (match.Success)
            {
                var parts = match.Groups[2].Value.Split(',', 2);
                edited.Actions.Add(new SummaryAction { What = match.Groups[1].Value.Trim(), Who = parts[0].Trim(), When = parts.Length > 1 ? parts[1].Trim() : null });
            }
            else edited.Actions.Add(new SummaryAction { What = clean });
        }
        foreach (var line in AttentionEditBox.Text.Split('\n'))
        {
            var clean = line.Trim().TrimStart('•', '-', ' ');
            if (clean.Length > 0) edited.Attention.Add(clean);
        }
        try
        {
            _summary = edited;
            // An empty summary is stored as null JSON and keeps the current or "transcrit" status.
            // Any content sets status "resume".
            _record.SummaryJson = edited.IsEmpty ? null : edited.ToJson();
            var status = edited.IsEmpty ? _record.AiStatus ?? "transcrit" : "resume";
            _history.SetAi(_record.Id, status, null, _record.SummaryJson ?? "");
            _record.AiStatus = status;
            _changed = true;
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            MessageWindow.Info(this, "Enregistrement impossible", ex.Message, warning: true);
        }
        // Runs whether or not the save succeeded, returning the panel to read mode.
        ShowSummary();
    }

    void OnCopySummaryClick(object sender, RoutedEventArgs e) => Copy(_summary.ToText(), CopySummaryButton);

    void Copy(string text, Button button)
    {
        // Le clipboard est parfois verrouillé par un autre processus au même instant : on réessaie
        // avant d'annoncer l'échec.
        var empty = string.IsNullOrWhiteSpace(text);
        bool ok = false;
        // The clipboard can be held by another process for a moment, so it tries up to 5 times, 60
        // ms apart. Blank text is never copied and shows "Échec".
        for (int attempt = 0; attempt < 5 && !ok && !empty; attempt++)
        {
            try { Clipboard.SetDataObject(text, copy: true); ok = true; }
            catch (Exception) { System.Threading.Thread.Sleep(60); }
        }
        var original = button.Content;
        button.Content = ok ? "Copié ✓" : "Échec";
        // A one-shot timer puts the button's own content back after 2 s.
        var back = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        back.Tick += (_, _) => { back.Stop(); button.Content = original; };
        back.Start();
    }

    void OnNoteClick(object sender, RoutedEventArgs e) => NoteRequested?.Invoke(_record);

    void OnCallClick(object sender, RoutedEventArgs e)
    {
        // Does nothing when the record can't be called back. Otherwise the window closes first, so
        // the call starts with the window already closed.
        if (!_record.CanCallBack) return;
        Close();
        CallRequested?.Invoke(_record.CallerNumber);
    }

    void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
