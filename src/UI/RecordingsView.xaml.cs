/*
 * Lists call recordings loaded from the call history repository and filters them by the
 * softphone's search text. Row buttons either act here, for playback and copying to the Desktop,
 * or raise events for the host to handle calling back, deleting, analysing, and opening settings
 * or the Pro window. Only one SoundPlayer exists at a time. A 500 ms timer stops it once an
 * estimated end time passes, and IsPlaying flags on the records drive the row icons, which are
 * refreshed by rebuilding ItemsSource. The list stays empty until Reload is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TelephoneSip.Core;
using TelephoneSip.Data;
using TelephoneSip.Licensing;

namespace TelephoneSip.UI;

/// <summary>
/// Onglet des enregistrements d'appel : lecture au clic, rappel, analyse,
/// copie sur le Bureau et suppression. Un filtre : le texte saisi dans la
/// barre de recherche du softphone.
/// </summary>
public partial class RecordingsView : UserControl
{
    /// <summary>
    /// Upper bound passed to GetRecordings, so at most this many rows are loaded.
    /// </summary>
    private const int MaxRows = 1000;

    private readonly CallHistoryRepository _history;
    private readonly LicenseManager _license;
    /// <summary>
    /// Last loaded recordings, replaced as a whole by Reload. StopPlayback scans it to clear
    /// IsPlaying flags.
    /// </summary>
    private List<CallRecord> _all = new();
    /// <summary>
    /// Stored trimmed, so SetSearch can skip filtering again when the text has not changed.
    /// </summary>
    private string _query = "";
    private System.Media.SoundPlayer? _player;
    /// <summary>
    /// SoundPlayer offers no completion notification here, so the end of playback is estimated from
    /// the record's duration and checked by the timer.
    /// </summary>
    private DateTime _playEndsAt;
    /// <summary>
    /// Because it polls every 500 ms, playback is stopped up to half a second after the estimated
    /// end.
    /// </summary>
    private readonly DispatcherTimer _playTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };

    public RecordingsView(CallHistoryRepository history, LicenseManager license)
    {
        InitializeComponent();
        _history = history;
        _license = license;
        _playTimer.Tick += (_, _) =>
        {
            // For example, a 30 s recording started at t sets an end of t+31 s, so the first tick
            // at or after that time stops the player and restores the play icons.
            if (DateTime.Now >= _playEndsAt) StopPlayback();
        };
    }

    public event System.Action<string>? CallRequested;
    /// <summary>
    /// The view removes nothing itself. Deletion is left to the event's handler, after playback has
    /// been stopped.
    /// </summary>
    public event System.Action<CallRecord>? DeleteRequested;
    public event System.Action<CallRecord>? AnalyzeRequested;

    private void OnAnalyzeClick(object sender, RoutedEventArgs e)
    {
        if (RecordOf(sender) is { } record) AnalyzeRequested?.Invoke(record);
    }

    public event System.Action? SettingsRequested;
    public event System.Action? ProRequested;

    /// <summary>Recharge la liste depuis la base (rafraîchissement manuel).</summary>
    public void Reload()
    {
        // Each reload clears the lock overlay and shows the trial button only on the free plan.
        LockOverlay.Visibility = System.Windows.Visibility.Collapsed;
        TrialButton.Visibility = _license.Status == LicenseStatus.Free
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        try
        {
            _all = _history.GetRecordings(MaxRows);
        }
        catch (Exception ex)
        {
            // On a read failure, the list becomes empty and the error replaces the count text. The
            // early return keeps that text from being overwritten below.
            _all = new List<CallRecord>();
            CountText.Text = "Lecture des enregistrements impossible : " + ex.Message;
            MessageList.ItemsSource = Filtered();
            return;
        }
        MessageList.ItemsSource = Filtered();
        // The count uses the unfiltered list, so a search does not change it. 0 gives a blank
        // count plus the empty message, 1 gives "1 enregistrement" and 5 gives "5
        // enregistrements".
        EmptyText.Visibility = _all.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        CountText.Text = _all.Count == 0 ? "" : _all.Count == 1 ? "1 enregistrement" : _all.Count + " enregistrements";
    }

    /// <summary>Arrête la lecture en cours (fermeture de la fenêtre).</summary>
    public void StopPlayback()
    {
        // The timer stops first, so no tick can call back in while the player is being released.
        // Errors from Stop or Dispose are ignored.
        _playTimer.Stop();
        try
        {
            _player?.Stop();
            _player?.Dispose();
        }
        catch { }
        _player = null;
        StatusText.Text = "";
        // Le bouton de lecture reprend son icône lecture (remise à zéro à la fermeture).
        var wasPlaying = false;
        // Every flag is cleared, but rows are rebuilt only if one was set. This keeps the list
        // from being rebuilt on each call, delete or play click that merely stops playback first.
        foreach (var record in _all)
        {
            wasPlaying |= record.IsPlaying;
            record.IsPlaying = false;
        }
        if (wasPlaying)
            RefreshRows();
    }

    /// <summary>Force la reconstruction des rangées (pour refléter les états des boutons).</summary>
    private void RefreshRows()
    {
        // Filtered can return the same _all instance, and assigning an identical reference would
        // not regenerate the rows, so the source is cleared first.
        MessageList.ItemsSource = null;
        MessageList.ItemsSource = Filtered();
    }

    /// <summary>Applique le critère de la barre de recherche (texte ou numéro).</summary>
    public void SetSearch(string? text)
    {
        // Null counts as empty. An unchanged query returns early without touching the list.
        var q = (text ?? "").Trim();
        if (q == _query) return;
        _query = q;
        MessageList.ItemsSource = Filtered();
    }

    private List<CallRecord> Filtered() => Filter(_all, _query);

    /// <summary>Les appels qui répondent à la recherche (nom, date ou numéro) ; la page Messagerie vocale filtre de même.</summary>
    internal static List<CallRecord> Filter(List<CallRecord> all, string query)
    {
        // An empty query returns the list itself, not a copy.
        if (query.Length == 0) return all;
        // For example, the query "06 12" gives the digits "0612". A record matches if its display
        // text contains "06 12" ignoring case, its date text contains it exactly, or the key of
        // its caller number contains "0612". A query with no digits, such as "abc", skips the
        // number test.
        var digits = PhoneNumberFormatter.DigitsOnly(query);
        return all.FindAll(r =>
            r.DisplayText.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || r.DateTimeText.Contains(query, StringComparison.Ordinal)
            || (digits.Length > 0 && PhoneNumberFormatter.ToKey(r.CallerNumber).Contains(digits, StringComparison.Ordinal)));
    }

    // ----- Actions des boutons de la rangée (handlers liés en XAML) -----

    private static CallRecord? RecordOf(object? sender) =>
        (sender as FrameworkElement)?.DataContext as CallRecord;

    private void OnPlayClick(object sender, RoutedEventArgs e)
    {
        if (RecordOf(sender) is not CallRecord record || string.IsNullOrWhiteSpace(record.RecordingPath))
        {
            return;
        }
        if (!File.Exists(record.RecordingPath))
        {
            MessageWindow.Info(Window.GetWindow(this), "Enregistrement introuvable", "Le fichier de cet enregistrement n'existe plus :\n" + record.RecordingPath);
            return;
        }

        // IsPlaying is read before StopPlayback clears it. A click on the row that is playing only
        // stops it, while a click on another row stops the current sound and plays the new one.
        var stopping = record.IsPlaying;
        StopPlayback();
        if (stopping) return;
        try
        {
            _player = new System.Media.SoundPlayer(record.RecordingPath);
            _player.Play();
            // One extra second is added to the duration, with a floor of 1 s. A 0 s record gets 2
            // s, and a 45 s record gets 46 s.
            _playEndsAt = DateTime.Now.AddSeconds(Math.Max(1, record.DurationSeconds) + 1);
            _playTimer.Start();
            // The flag is set before the rows are rebuilt, so the new row shows its stop icon.
            record.IsPlaying = true;
            RefreshRows();
            StatusText.Text = "Lecture : " + record.DisplayText + " · " + record.VoicemailDurationText;
        }
        catch (Exception ex)
        {
            MessageWindow.Info(Window.GetWindow(this), "Lecture impossible", ex.Message);
        }
    }

    private void OnCallClick(object sender, RoutedEventArgs e)
    {
        // Only records that can be called back raise the event, and playback stops before the call
        // is requested.
        if (RecordOf(sender) is not CallRecord record || !record.CanCallBack) return;
        StopPlayback();
        CallRequested?.Invoke(record.CallerNumber);
    }

    private void OnDownloadClick(object sender, RoutedEventArgs e)
    {
        if (RecordOf(sender) is { } record)
            RecordingPlayer.CopyToDesktop(Window.GetWindow(this), record);
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        if (RecordOf(sender) is not CallRecord record) return;
        StopPlayback();
        DeleteRequested?.Invoke(record);
    }

    // ----- Verrou des enregistrements (fonction Pro) -----

    private void OnSettingsClick(object sender, RoutedEventArgs e) => SettingsRequested?.Invoke();

    private void OnProClick(object sender, RoutedEventArgs e) => ProRequested?.Invoke();

    /// <summary>
    /// The clicked button is disabled while the trial request runs and enabled again afterwards. A
    /// failed result is shown with the error flag set. Reload then re-evaluates the trial button
    /// against the updated licence status and reloads the list.
    /// </summary>
    private async void OnTrialClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button b) b.IsEnabled = false;
        var result = await _license.StartTrialAsync();
        if (sender is Button b2) b2.IsEnabled = true;
        MessageWindow.Info(Window.GetWindow(this), result.Ok ? "Essai activé" : "Essai impossible", result.Message, !result.Ok);
        Reload();
    }
}
