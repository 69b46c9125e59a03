/*
 * Runs the settings window's controls for contact and calendar accounts, focus mode and the AI
 * transcription and summary options. Account buttons map to a "google" or "microsoft" key through
 * SourceOf. The async handlers set shared state (_contactsConnecting, _contactsCancel,
 * _focusGranting, _aiDownload) and then call RefreshContactsSyncStatus, RefreshFocusPanel or
 * RefreshAiStatus. Those methods rebuild labels, visibility and status text from that state and
 * from the contact service. The service reaches the window only through the ContactSync setter
 * after construction; until then connect buttons stay disabled and the account handlers return
 * early.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TelephoneSip.Ai;
using TelephoneSip.Audio;
using TelephoneSip.Configuration;
using TelephoneSip.Contacts;

namespace TelephoneSip.UI;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The icon argument is a resource key; FindResource throws if no resource with that key can be
    /// found.
    /// </summary>
    private MenuItem MakeMenuItem(string header, string icon,
        RoutedEventHandler click)
    {
        var item = new MenuItem { Header = header };
        item.Icon = new IconView
        {
            Width = 16,
            Height = 16,
            Data = (Geometry)FindResource(icon)
        };
        item.Click += click;
        return item;
    }

    private void OnHookProFrames(object s, RoutedEventArgs e)
    {
        HookProFrames();
    }

    private void OnDisplayNameChanged(object sender, TextChangedEventArgs e)
    {
        // Runs on every keystroke, so MainMessages always holds the trimmed display name, not the
        // saved one.
        MainMessages.LineName = DisplayNameBox.Text.Trim();
    }

    private string DefaultClosedGreeting()
    {
        // Built from the schedule and name currently in the form, so the default greeting follows
        // unsaved edits.
        return VoicemailGreeting.DefaultClosedText(ScheduleFromForm(), DisplayNameBox.Text.Trim());
    }

    private void RaiseProRequested()
    {
        ProRequested?.Invoke();
    }

    private void AddFocusLineBox(string key, string label, AppSettings current)
    {
        // Each box keeps its line key in Tag and starts checked only if that key is in the saved
        // FocusLines; a null list leaves every box unchecked.
        FocusLinesPanel.Children.Add(new CheckBox
        {
            Content = label,
            Tag = key,
            Margin = new Thickness(0, 0, 20, 6),
            IsChecked = current.FocusLines != null && current.FocusLines.Contains(key)
        });
    }

    private void RaiseProRequestedFromTab()
    {
        ProRequested?.Invoke();
    }

    /// <summary>Redessine toutes les listes de lignes : les comptes (avec la ligne de démarrage) et les lignes SMS.</summary>
    private void RefreshLines()
    {
        FillAccounts();
        FillSmsLines();
    }

    /// <summary>
    /// Any edit to account fields re-lists the accounts, so labels built from them stay current.
    /// </summary>
    private void OnOvhAccountTextChanged(object s, TextChangedEventArgs e)
    {
        FillAccounts();
    }

    private void OnSipAccountTextChanged(object s, TextChangedEventArgs e)
    {
        FillAccounts();
    }

    private void OnMicLevel(double level)
    {
        // BeginInvoke posts the update to the UI thread, so the level can be raised from any
        // thread; a level of 0.42 sets the bar to 42.
        Dispatcher.BeginInvoke(new Action(() => MicLevelBar.Value = level * 100));
    }

    private void OnWindowClosed(object s, EventArgs e)
    {
        _audioTester.Dispose();
    }

    /// <summary>
    /// One button has three roles, chosen in order: cancel a connection in progress, disconnect
    /// after confirmation, or start a new connection.
    /// </summary>
    private async void OnContactsSyncClick(object sender, RoutedEventArgs e)
    {
        var sync = _contactSync;
        var source = SourceOf(sender);
        if (sync == null)
            return;
        // While this account is connecting its button reads "Annuler"; cancelling the token makes
        // ConnectAsync end through OperationCanceledException, and the finally block resets the
        // state.
        if (_contactsConnecting == source)
        {
            _contactsCancel?.Cancel();
            return;
        }

        if (sync.IsConnected(source))
        {
            if (MessageBox.Show(this,
                    "Déconnecter " + sync.Source(source).Label +
                    " ? Les contacts importés disparaissent d'AlloDesk (vos propres contacts restent) et l'accès est oublié sur cet ordinateur.",
                    "Contacts " + sync.Source(source).Label, MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                sync.Disconnect(source);
                RefreshContactsSyncStatus();
            }

            return;
        }

        // Set before the refresh so the button already shows "Annuler" and the status asks the
        // user to approve in the browser.
        _contactsConnecting = source;
        var cancel = new CancellationTokenSource();
        _contactsCancel = cancel;
        RefreshContactsSyncStatus();

        try
        {
            await sync.ConnectAsync(source, cancel.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Cancellation stays silent; any other failure is shown with the exception message.
            MessageBox.Show(this, ex.Message,
                "Contacts " + sync.Source(source).Label, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            cancel.Dispose();
            // Shared state is cleared only if it still belongs to this attempt: if Google is
            // connecting and Microsoft is then started, _contactsCancel now holds Microsoft's
            // source, so Google's finally leaves it alone.
            if (_contactsCancel == cancel)
            {
                _contactsCancel = null;
                _contactsConnecting = null;
            }
            RefreshContactsSyncStatus();
        }
    }

    /// <summary>
    /// Service des comptes Google et Microsoft, donné par l'application une fois la fenêtre
    /// construite : l'état des comptes et des agendas est relu à ce moment.
    /// </summary>
    public ContactSyncService? ContactSync
    {
        get => _contactSync;
        set
        {
            _contactSync = value;
            // The constructor ran without the service, so its calendar boxes are read again.
            FocusGoogleBox.IsChecked = _original.FocusGoogle && CalendarGranted("google");
            FocusMicrosoftBox.IsChecked = _original.FocusMicrosoft && CalendarGranted("microsoft");
            RefreshContactsSyncStatus();
            RefreshFocusPanel();
        }
    }

    /// <summary>
    /// A missing service or a null answer both count as not granted.
    /// </summary>
    private bool CalendarGranted(string key) => _contactSync?.CalendarGranted(key) == true;

    /// <summary>Les boutons Microsoft désignent le compte Microsoft ; les autres, le compte Google.</summary>
    private string SourceOf(object sender) =>
        sender == MicrosoftContactsButton || sender == MicrosoftSyncButton || sender == MicrosoftCalendarButton
            ? "microsoft" : "google";

    /// <summary>
    /// Sans Pro, les cadres des contacts et du focus portent des contrôles désactivés : un clic
    /// dessus (que WPF remet au cadre, lui actif) demande l'offre Pro.
    /// </summary>
    private void HookProFrames()
    {
        // IsPro is read at click time, so once the licence becomes Pro the handlers stop asking
        // without being removed.
        foreach (var frame in new[] { GoogleFrame, FocusFrame })
            frame.MouseLeftButtonUp += (_, _) =>
            {
                if (!_license.IsPro) RaiseProRequested();
            };
    }

    private void OnProInfoClick(object sender, RoutedEventArgs e)
    {
        RaiseProRequested();
        // The Pro window is modal and may have started the trial: the licence page shows it.
        RefreshLicence();
    }

    private void RefreshContactsSyncStatus()
    {
        RefreshContactsSource("google", GoogleContactsButton, GoogleSyncButton, GoogleContactsStatus,
            GoogleCalendarRow, GoogleCalendarButton, GoogleCalendarStatus);
        RefreshContactsSource("microsoft", MicrosoftContactsButton, MicrosoftSyncButton, MicrosoftContactsStatus,
            MicrosoftCalendarRow, MicrosoftCalendarButton, MicrosoftCalendarStatus);
    }

    /// <summary>
    /// Status text is chosen in this order: no service, connecting, not connected, last error, then
    /// "Connecté" with the account and the last sync time (local time, dd/MM/yyyy à HH:mm) when
    /// known.
    /// </summary>
    private void RefreshContactsSource(string key, Button connect, Button syncNow, TextBlock status,
        Border calendarRow, Button calendar, TextBlock calendarStatus)
    {
        var sync = _contactSync;
        var connected = sync?.IsConnected(key) == true;
        var connecting = _contactsConnecting == key;
        var label = sync?.Source(key).Label ?? (key == "microsoft" ? "Microsoft" : "Google");
        connect.IsEnabled = sync != null;
        connect.Content = connecting ? "Annuler" : connected ? "Déconnecter " + label : "Connecter " + label;
        syncNow.Visibility = connected && !connecting ? Visibility.Visible : Visibility.Collapsed;
        calendarRow.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        var error = sync?.LastErrorOf(key);
        // Red only for a connected account with an error; in every other case the text is muted.
        status.Foreground = connected && error != null ? Palette.Red : Palette.Muted;
        status.Text = sync == null ? "La synchronisation n'est pas disponible pour le moment."
            : connecting ? "Connexion en cours : validez l'accès dans votre navigateur (cliquez sur Annuler pour renoncer)."
            : !connected ? "Non connecté : vos contacts " + label + " peuvent s'ajouter à ceux de l'application."
            : error ?? "Connecté" + (sync.AccountOf(key) is { } account ? " (" + account + ")" : "")
                + (sync.LastSyncOf(key) is { } at ? ", synchronisé le " + at.LocalDateTime.ToString("dd/MM/yyyy à HH:mm") : "") + ".";
        // connected is true only when sync is non-null, so the null-forgiving access holds.
        var granted = connected && sync!.CalendarGranted(key);
        calendar.Visibility = granted ? Visibility.Collapsed : Visibility.Visible;
        // _focusGranting is one flag for both accounts, so a pending grant disables the calendar
        // buttons of Google and Microsoft alike.
        calendar.IsEnabled = !_focusGranting;
        calendarStatus.Text = granted ? "Agenda autorisé : le mode focus peut le suivre."
            : _focusGranting ? "Autorisation en cours : validez l'accès dans votre navigateur."
            : "Agenda non autorisé.";
    }

    private async void OnContactsSyncNowClick(object sender, RoutedEventArgs e)
    {
        var sync = _contactSync;
        var source = SourceOf(sender);
        // Ignored when the service is missing or the account is not connected, since the sync
        // button is only meant to show for connected accounts.
        if (sync == null || !sync.IsConnected(source))
            return;
        var button = (Button)sender;
        // Disabled during the sync so repeated clicks cannot start another sync of the same
        // account while one runs.
        button.IsEnabled = false;
        try
        {
            await sync.SyncAsync(source, CancellationToken.None);
        }
        catch (Exception)
        {
            // The service keeps the error for the account; the status below shows it.
        }
        finally
        {
            button.IsEnabled = true;
            RefreshContactsSyncStatus();
        }
    }

    /// <summary>Demande l'accès à l'agenda d'un compte connecté, pour le mode focus.</summary>
    private async void OnCalendarGrantClick(object sender, RoutedEventArgs e)
    {
        var sync = _contactSync;
        var source = SourceOf(sender);
        // Only one calendar grant runs at a time across both accounts.
        if (sync == null || _focusGranting)
            return;
        _focusGranting = true;
        RefreshContactsSyncStatus();
        try
        {
            await sync.GrantCalendarAsync(source);
            // The calendar just granted is the one the focus follows, if the user had none yet.
            if (FocusGoogleBox.IsChecked != true && FocusMicrosoftBox.IsChecked != true)
                (source == "microsoft" ? FocusMicrosoftBox : FocusGoogleBox).IsChecked = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            MessageWindow.Info(this, "Agenda " + sync.Source(source).Label, ex.Message, warning: true);
        }
        finally
        {
            _focusGranting = false;
            RefreshContactsSyncStatus();
            // A new grant changes which focus calendar boxes are enabled and which hint shows, so
            // the focus panel is refreshed too.
            RefreshFocusPanel();
        }
    }

    /// <summary>Les lignes que le mode focus bascule : la ligne principale (clé vide) et chaque ligne supplémentaire.</summary>
    private void FillFocusLines(AppSettings current)
    {
        // Rebuilt from scratch each call so removed lines do not leave stale boxes.
        FocusLinesPanel.Children.Clear();
        // The main line, keyed by the empty string, is offered only when a SIP user is set; its
        // label falls back to "Ligne principale" without a display name.
        if (!string.IsNullOrWhiteSpace(current.SipUser))
            AddFocusLineBox("", string.IsNullOrWhiteSpace(current.CallerDisplayName) ? "Ligne principale" : current.CallerDisplayName, current);
        foreach (var line in current.ExtraLines)
            AddFocusLineBox(line.Id, line.DisplayLabel, current);
    }

    private void RefreshFocusPanel()
    {
        FocusPanel.Visibility = FocusBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        var google = CalendarGranted("google");
        var microsoft = CalendarGranted("microsoft");
        FocusGoogleBox.IsEnabled = google;
        FocusMicrosoftBox.IsEnabled = microsoft;
        // Hints in order: no calendar granted, granted but none checked, then the normal
        // explanation.
        FocusCalendarHint.Text = !google && !microsoft
            ? "Autorisez d'abord l'accès à l'agenda d'un compte Google ou Microsoft connecté, ci-dessus."
            : FocusGoogleBox.IsChecked != true && FocusMicrosoftBox.IsChecked != true
                ? "Cochez l'agenda à suivre."
                : "Pendant une réunion de l'agenda, les lignes cochées ci-dessous basculent.";
    }

    private void OnFocusToggled(object sender, RoutedEventArgs e) => RefreshFocusPanel();

    private void OnFocusCalendarToggled(object sender, RoutedEventArgs e) => RefreshFocusPanel();

    /// <summary>
    /// Cocher la transcription propose le module de reconnaissance s'il manque (pas pendant que le
    /// constructeur remplit les cases) ; l'une ou l'autre case affiche l'état de l'IA.
    /// </summary>
    private void OnAiToggled(object sender, RoutedEventArgs e)
    {
        if (IsLoaded && sender == AiTranscriptionBox && AiTranscriptionBox.IsChecked == true)
            SpeechSetupWindow.EnsureInstalled(this);
        RefreshAiStatus();
    }

    private void RefreshAiStatus()
    {
        AiStatusCard.Visibility = AiTranscriptionBox.IsChecked == true || AiSummaryBox.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
        AiSpeechStatus.Text = SpeechModel.IsInstalled
            ? "Module de reconnaissance de la parole installé : les appels sont transcrits sur cet ordinateur."
            : "Le module de reconnaissance de la parole (" + SpeechModel.SizeText + ") se télécharge à la première transcription.";
        // A non-null _aiDownload means a download is running; its button then acts as cancel.
        var downloading = _aiDownload != null;
        var summaryWanted = AiSummaryBox.IsChecked == true;
        // The button shows while downloading (to cancel) or when a summary is wanted but the model
        // is missing.
        AiModelButton.Visibility = downloading || (summaryWanted && !SummaryModel.IsInstalled) ? Visibility.Visible : Visibility.Collapsed;
        AiModelButton.Content = downloading ? "Annuler le téléchargement" : "Télécharger le modèle de résumé";
        AiModelProgress.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        AiModelStatus.Visibility = summaryWanted || downloading ? Visibility.Visible : Visibility.Collapsed;
        // During a download the status is left alone so the progress text written by the progress
        // callback is not overwritten.
        if (!downloading)
            AiModelStatus.Text = SummaryModel.IsInstalled
                ? "Modèle de résumé installé : les résumés sont écrits sur cet ordinateur."
                : "Le résumé demande un modèle de langue (" + SummaryModel.SizeText + "), téléchargé une seule fois.";
    }

    /// <summary>Télécharge le modèle de résumé ; un second clic annule.</summary>
    private async void OnAiModelClick(object sender, RoutedEventArgs e)
    {
        if (_aiDownload != null)
        {
            _aiDownload.Cancel();
            return;
        }
        _aiDownload = new CancellationTokenSource();
        // Closing the window cancels the download; the handler is removed in finally so it does
        // not outlive this download.
        EventHandler stop = (_, _) => _aiDownload?.Cancel();
        Closed += stop;
        AiModelProgress.Value = 0;
        AiModelStatus.Text = "Téléchargement…";
        RefreshAiStatus();
        // Progress<T> created on the UI thread reports back on it; p = 0.375 sets the bar to 37.5
        // and the text to "Téléchargement… 37 %", as the cast truncates.
        var progress = new Progress<double>(p =>
        {
            AiModelProgress.Value = p * 100;
            AiModelStatus.Text = "Téléchargement… " + (int)(p * 100) + " %";
        });
        string? failure = null;
        try
        {
            await SummaryModel.DownloadAsync(progress, _aiDownload.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            failure = "Le téléchargement n'a pas abouti. Vérifiez la connexion Internet, puis réessayez. " + ex.Message;
        }
        finally
        {
            Closed -= stop;
            // Disposed and cleared before the refresh so the controls go back to their idle state.
            _aiDownload?.Dispose();
            _aiDownload = null;
            RefreshAiStatus();
        }
        // Written after finally because RefreshAiStatus there rewrites the status text once no
        // download is running.
        if (failure != null) AiModelStatus.Text = failure;
    }
}
