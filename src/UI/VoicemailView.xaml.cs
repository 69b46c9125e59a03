using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TelephoneSip.Data;
using TelephoneSip.Licensing;

namespace TelephoneSip.UI;

/// <summary>
/// Page « Messagerie vocale » : les messages laissés au répondeur, du plus récent au plus
/// ancien. Écoute au clic (le message passe alors en « écouté »), marque lu / non lu,
/// rappel et suppression. Fonction Pro.
/// </summary>
public partial class VoicemailView : UserControl
{
    /// <summary>Garde-fou sur le volume : seuls les N messages les plus récents.</summary>
    private const int MaxRows = 1000;

    private readonly CallHistoryRepository _history;
    private readonly LicenseManager _license;
    private List<CallRecord> _all = new();
    private string _query = "";
    private System.Media.SoundPlayer? _player;
    private DateTime _playEndsAt;
    /// <summary>SoundPlayer ne signale pas la fin : on la guette deux fois par seconde.</summary>
    private readonly DispatcherTimer _playTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };

    public VoicemailView(CallHistoryRepository history, LicenseManager license)
    {
        InitializeComponent();
        _history = history;
        _license = license;
        _playTimer.Tick += (_, _) =>
        {
            if (DateTime.Now >= _playEndsAt) StopPlayback();
        };
    }

    public event Action? ProRequested;
    public event Action? SettingsRequested;
    /// <summary>Un message est passé d'écouté à non écouté, ou l'inverse (pastille du menu).</summary>
    public event Action? HeardChanged;
    public event Action<CallRecord>? DeleteRequested;
    public event Action<string>? CallRequested;

    /// <summary>Recharge les messages depuis la base.</summary>
    public void Reload()
    {
        LockOverlay.Visibility = _license.IsPro ? Visibility.Collapsed : Visibility.Visible;
        TrialButton.Visibility = _license.Status == LicenseStatus.Free ? Visibility.Visible : Visibility.Collapsed;
        try
        {
            _all = _history.GetVoicemails(MaxRows);
        }
        catch (Exception ex)
        {
            _all = new List<CallRecord>();
            MessageList.ItemsSource = Filtered();
            CountText.Text = "Lecture des messages impossible : " + ex.Message;
            return;
        }
        MessageList.ItemsSource = Filtered();
        EmptyText.Visibility = _all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var unheard = _all.Count(r => r.IsNewVoicemail);
        CountText.Text = _all.Count == 0 ? ""
            : (_all.Count == 1 ? "1 message" : _all.Count + " messages")
              + (unheard > 0 ? $" · {unheard} non écouté{(unheard > 1 ? "s" : "")}" : "");
    }

    /// <summary>Arrête la lecture en cours (changement de page, fermeture).</summary>
    public void StopPlayback()
    {
        _playTimer.Stop();
        try
        {
            _player?.Stop();
            _player?.Dispose();
        }
        catch { }
        _player = null;
        StatusText.Text = "";
        var wasPlaying = false;
        foreach (var record in _all)
        {
            wasPlaying |= record.IsPlaying;
            record.IsPlaying = false;
        }
        if (wasPlaying) RefreshRows();
    }

    /// <summary>Applique le critère de la barre de recherche (nom, date ou numéro).</summary>
    public void SetSearch(string? text)
    {
        var q = (text ?? "").Trim();
        if (q == _query) return;
        _query = q;
        MessageList.ItemsSource = Filtered();
    }

    private List<CallRecord> Filtered() => RecordingsView.Filter(_all, _query);

    /// <summary>Reconstruit les rangées : CallRecord ne signale pas ses changements.</summary>
    private void RefreshRows()
    {
        MessageList.ItemsSource = null;
        MessageList.ItemsSource = Filtered();
    }

    private static CallRecord? RecordOf(object? sender) =>
        (sender as FrameworkElement)?.DataContext as CallRecord;

    /// <summary>Marque le message écouté ou non écouté, en base et à l'écran.</summary>
    private void SetHeard(CallRecord record, bool heard)
    {
        if (record.VoicemailHeard == heard) return;
        try
        {
            _history.SetHeard(record.Id, heard);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Mise à jour impossible : " + ex.Message;
            return;
        }
        record.VoicemailHeard = heard;
        RefreshRows();
        HeardChanged?.Invoke();
    }

    private void OnPlayClick(object sender, RoutedEventArgs e)
    {
        if (RecordOf(sender) is not CallRecord record || string.IsNullOrWhiteSpace(record.RecordingPath)) return;
        if (!File.Exists(record.RecordingPath))
        {
            MessageWindow.Info(Window.GetWindow(this), "Message introuvable", "Le fichier de ce message n'existe plus :\n" + record.RecordingPath);
            return;
        }
        // Un clic sur le message en cours de lecture l'arrête seulement.
        var stopping = record.IsPlaying;
        StopPlayback();
        if (stopping) return;
        try
        {
            _player = new System.Media.SoundPlayer(record.RecordingPath);
            _player.Play();
            _playEndsAt = DateTime.Now.AddSeconds(Math.Max(1, record.DurationSeconds) + 1);
            _playTimer.Start();
            record.IsPlaying = true;
            StatusText.Text = "Lecture : " + record.DisplayText + " · " + record.VoicemailDurationText;
            if (!record.VoicemailHeard) SetHeard(record, true);
            else RefreshRows();
        }
        catch (Exception ex)
        {
            MessageWindow.Info(Window.GetWindow(this), "Lecture impossible", ex.Message);
        }
    }

    private void OnHeardClick(object sender, RoutedEventArgs e)
    {
        if (RecordOf(sender) is { } record) SetHeard(record, !record.VoicemailHeard);
    }

    private void OnCallClick(object sender, RoutedEventArgs e)
    {
        if (RecordOf(sender) is not { CanCallBack: true } record) return;
        StopPlayback();
        CallRequested?.Invoke(record.CallerNumber);
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        if (RecordOf(sender) is not CallRecord record) return;
        // Le lecteur lâche le fichier avant que la suppression ne l'efface.
        StopPlayback();
        DeleteRequested?.Invoke(record);
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e) => SettingsRequested?.Invoke();

    private void OnProClick(object sender, RoutedEventArgs e) => ProRequested?.Invoke();

    private async void OnTrialClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button b) b.IsEnabled = false;
        var result = await _license.StartTrialAsync();
        if (sender is Button b2) b2.IsEnabled = true;
        MessageWindow.Info(Window.GetWindow(this), result.Ok ? "Essai activé" : "Essai impossible", result.Message, !result.Ok);
        Reload();
    }
}
