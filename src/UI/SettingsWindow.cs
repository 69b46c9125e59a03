/*
 * Manages the settings window's account and SMS sections: adding, deleting and promoting SIP
 * lines, and setting up automatic SMS through an OVHcloud or Twilio account. The main account
 * lives in the window's own fields (UserBox, ServerBox and so on), while extra lines sit in
 * _lines, so selector index 0 is the main account and index n is _lines[n-1]. SMS rules are kept
 * per page, with _smsLineIndex -1 meaning the main rules in _mainSms, and the SMS editor is
 * committed before a line is removed or its rules are replaced. UpdateSmsSections recomputes every
 * SMS control from the stored OVH key, the chosen service and the Twilio fields, guarded by
 * _updatingSms against nested calls. OVH service lists are fetched asynchronously and redisplayed
 * through ShowOvhSenders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TelephoneSip.Configuration;

namespace TelephoneSip.UI;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Builds a new menu on each click, anchored below the clicked button; each entry routes to the
    /// same handler used elsewhere for that way of adding a line.
    /// </summary>
    private void OnAddAccountClick(object sender, RoutedEventArgs e)
    {
        // Bouton + : un menu descendant aux trois façons d'ajouter une ligne.
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // A stored protected key is all that counts as connected here; it only changes the wording
        // of the OVH entry.
        bool ovhConnected = !string.IsNullOrEmpty(_ovhKeyProtected);
        menu.Items.Add(MakeMenuItem(
            ovhConnected ? "Ajouter une ligne OVH" : "Ajouter une ligne OVH (connexion à votre compte OVHcloud)",
            "Icon.Globe",
            OnOvhConnectClick));
        menu.Items.Add(MakeMenuItem("Ajouter une ligne SIP manuellement", "Icon.Server", OnAddManualClick));
        menu.Items.Add(MakeMenuItem("Importer un compte SIP (MicroSIP, Zoiper…)", "Icon.Download", OnImportClick));
        menu.IsOpen = true;
    }

    // Les autres façons d'ajouter une ligne (manuelle, importée) ou de passer
    // sur le compte principal se trouvent dans le menu du bouton + en tête
    // des comptes SIP.
    private void OnAddManualClick(object sender, RoutedEventArgs e)
    {
        // With no main account yet, the first manual addition opens the empty main account page
        // instead of creating an extra line, and no licence check applies.
        if (!_hasMain)
        {
            _hasMain = true;
            SelectAccount(0);
            ShowAccountPage(0);
            UserBox.Focus();
            return;
        }
        // A second line needs Pro; the user may be sent to ProRequested, but nothing is added
        // either way.
        if (!_license.IsPro)
        {
            if (MessageWindow.Confirm(this, "Plusieurs lignes SIP",
                "Votre ligne principale est déjà configurée. Utiliser plusieurs lignes en même temps (le standard et la ligne directe, par exemple) est une fonction AlloDesk Pro.",
                "Découvrir AlloDesk Pro", "Annuler", danger: false))
                ProRequested?.Invoke();
            return;
        }
        // The page being edited is committed first; if that fails, the new line is not created, so
        // the unfinished edit stays on screen.
        if (!CommitAccount()) return;
        var line = new SipLine();
        // Whatever CopyRulesFrom brings over, the SMS rules are then replaced with an empty set,
        // so SMS triggers are never inherited.
        line.CopyRulesFrom(_original);
        line.Sms = new Sms.SmsRules();
        _lines.Add(line);
        FillSmsLines();
        // The new line is last in _lines, so its selector index is _lines.Count; with two extra
        // lines already, it lands in _lines[2] and is selected as index 3.
        SelectAccount(_lines.Count);
        ShowAccountPage(0);
        LineEditor.FocusUser();
    }

    /// <summary>
    /// Keeps _smsLineIndex on the same line after removal: the editor is committed first, removing
    /// the shown line falls back to the main rules (-1), and removing an earlier line shifts the
    /// index down, e.g. shown 2, removed 0 gives 1.
    /// </summary>
    private void RemoveLineAt(int index)
    {
        CommitSmsEditor();
        if (index == _smsLineIndex) { _smsLineIndex = -1; ShowSmsRules(); }
        else if (index < _smsLineIndex) _smsLineIndex--;
        _lines.RemoveAt(index);
        FillSmsLines();
    }

    private void OnDeleteAccountClick(object sender, RoutedEventArgs e)
    {
        if (_accountIndex > 0)
        {
            // The line object is captured before the dialog and its position is looked up again
            // with IndexOf when removing it.
            var line = _lines[_accountIndex - 1];
            // An empty title falls back to a generic label in the confirmation text.
            string name = LineEditor.CurrentTitle.Length > 0 ? LineEditor.CurrentTitle : "cette ligne";
            if (!MessageWindow.Confirm(this, "Supprimer cette ligne ?",
                $"La ligne « {name} » sera retirée d'AlloDesk. Ses appels restent dans l'historique.",
                "Supprimer", "Annuler", danger: true)) return;
            RemoveLineAt(_lines.IndexOf(line));
            SelectAccount(0);
            return;
        }
        // The main account's name falls back to the number taken from UserBox when no display name
        // is set.
        string mainName = DisplayNameBox.Text.Trim().Length > 0 ? DisplayNameBox.Text.Trim() : NumberText(UserBox.Text);
        // The promotion sentence is added only when an extra line exists to take the main
        // account's place.
        string? promote = _lines.Count > 0 ? $" « {_lines[0].DisplayLabel} » devient la ligne principale." : "";
        if (!MessageWindow.Confirm(this, "Supprimer cette ligne ?",
            $"La ligne « {mainName} » sera retirée d'AlloDesk. Ses appels restent dans l'historique.{promote}",
            "Supprimer", "Annuler", danger: true)) return;
        // The first extra line is copied into the main fields, then removed from _lines so it is
        // not kept twice.
        if (_lines.Count > 0)
        {
            // La première ligne supplémentaire prend la place de la principale.
            PromoteToMain(_lines[0]);
            RemoveLineAt(0);
        }
        else
        {
            // Only the identity fields and stored password are cleared; port, display name,
            // schedule and other settings keep their values.
            UserBox.Text = ""; ServerBox.Text = ""; AuthUserBox.Text = ""; ProxyBox.Text = "";
            PasswordInput.Password = ""; _mainProtectedPassword = null;
            PasswordHint.Visibility = Visibility.Collapsed;
            _hasMain = false;
        }
        SelectAccount(0);
    }

    /// <summary>Met une autre ligne SIP à la place du compte principal.</summary>
    private void PromoteToMain(SipLine line)
    {
        UserBox.Text = line.SipUser;
        ServerBox.Text = line.SipServer;
        PortBox.Text = line.SipPort.ToString();
        // TLS maps to index 2, TCP to 1, anything else to 0; TLS wins if both flags are set.
        TransportBox.SelectedIndex = line.UseTls ? 2 : line.UseTcp ? 1 : 0;
        AuthUserBox.Text = line.SipAuthUser ?? "";
        ProxyBox.Text = line.OutboundProxy ?? "";
        // SRTP is always reset to unchecked rather than taken from the line.
        SrtpBox.IsChecked = false;
        DisplayNameBox.Text = line.CallerDisplayName ?? line.Label;
        SpokenNameBox.Text = line.CallerNameSpoken ?? "";
        PresentedNumberBox.Text = line.PresentedNumber ?? "";
        // The password box stays empty while the line's protected password moves to
        // _mainProtectedPassword; the hint shows only when one exists.
        PasswordInput.Password = "";
        _mainProtectedPassword = line.ProtectedPassword;
        PasswordHint.Visibility = string.IsNullOrEmpty(line.ProtectedPassword) ? Visibility.Collapsed : Visibility.Visible;
        ForwardNumberBox.Text = line.ForwardNumber ?? "";
        var schedule = Configuration.AvailabilitySchedule.FromLine(line);
        ScheduleBox.IsChecked = line.ScheduleEnabled;
        // Day0 to Day6 match schedule.Days indexes 0 to 6.
        var days = new[] { Day0, Day1, Day2, Day3, Day4, Day5, Day6 };
        for (int d = 0; d < 7; d++) days[d].IsChecked = schedule.Days[d];
        ScheduleStartBox.Text = Configuration.AvailabilitySchedule.Format(schedule.Start);
        ScheduleEndBox.Text = Configuration.AvailabilitySchedule.Format(schedule.End);
        BreakBox.IsChecked = schedule.BreakStart != null;
        BreakStartBox.Text = schedule.BreakStart != null ? Configuration.AvailabilitySchedule.Format(schedule.BreakStart.Value) : "";
        BreakEndBox.Text = schedule.BreakEnd != null ? Configuration.AvailabilitySchedule.Format(schedule.BreakEnd.Value) : "";
        // Only the value "forward" selects the second action; any other value selects the first.
        ScheduleActionBox.SelectedIndex = schedule.Action == "forward" ? 1 : 0;
        VoicemailBox.IsChecked = line.VoicemailEnabled;
        VoicemailDelayBox.Text = line.VoicemailDelaySeconds.ToString();
        VoicemailDndBox.IsChecked = line.VoicemailOnDoNotDisturb;
        MainOvhControlBox.IsChecked = line.OvhControl;
        MainMessages.LineName = DisplayNameBox.Text.Trim();
        // Without voicemail, the messages editor is limited to an announcement.
        MainMessages.AnnouncementOnly = !line.VoicemailEnabled;
        // The OVH state comes before Load, so a greeting kept at OVH loads as "garder".
        MainOvhClosedPanel.Visibility = !string.IsNullOrEmpty(_ovhKeyProtected) && IsOvhServer(line.SipServer)
            ? Visibility.Visible : Visibility.Collapsed;
        // Reads the OVH panel visibility just set above.
        RefreshMainMessagesAccess();
        MainMessages.Load(LineMessages.FromLine(line));
        // The three toggle handlers are run directly, once all checkbox values are in place.
        OnScheduleToggled(this, new RoutedEventArgs());
        OnBreakToggled(this, new RoutedEventArgs());
        OnVoicemailToggled(this, new RoutedEventArgs());
        // Pending edits are committed before _mainSms is replaced; the clone keeps the main rules
        // apart from the line object being removed.
        CommitSmsEditor();
        _mainSms = (line.Sms ?? new Sms.SmsRules()).Clone();
        // The SMS editor is redrawn only if it currently shows the main rules.
        if (_smsLineIndex == -1) ShowSmsRules();
    }

    /// <summary>La ligne principale est-elle une ligne OVHcloud ?</summary>
    private static bool IsOvhServer(string server) =>
        (server ?? "").Contains("ovh", System.StringComparison.OrdinalIgnoreCase);

    // === Contrôle OVHcloud pour la ligne principale ===

    private void OnMainOvhControlChanged(object sender, RoutedEventArgs e)
    {
        // The null check covers calls made before the control field is assigned.
        if (MainOvhControlFields != null)
            MainOvhControlFields.Visibility = MainOvhControlBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        RefreshMainMessagesAccess();
    }

    /// <summary>
    /// The messages editor is in OVH-closed mode only when the OVH panel is visible (key stored and
    /// server containing "ovh") and OVH control is checked; the Pro flag is passed along.
    /// </summary>
    private void RefreshMainMessagesAccess()
    {
        // Returns quietly if called before these controls exist.
        if (MainMessages == null || MainOvhClosedPanel == null) return;
        bool ovhClosed = MainOvhClosedPanel.Visibility == Visibility.Visible && MainOvhControlBox.IsChecked == true;
        MainOvhControlFields.Visibility = MainOvhControlBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        MainMessages.Configure(ovhClosed, _license.IsPro);
    }

    /// <summary>Lien « connectez votre compte OVHcloud » sous la case : saute à la rubrique.</summary>
    private void OnOpenOperatorsClick(object sender, RoutedEventArgs e)
    {
        // Selects the category in the list and shows it directly.
        CategoryList.SelectedIndex = CatOperators;
        ShowCategory(CatOperators);
    }

    /// <summary>Test d'un vrai message d'accueil prononcé par une voix d'IA locale.</summary>
    private void OnTestAiVoiceClick(object sender, RoutedEventArgs e)
    {
        var voice = MainMessages.Voice;
        // Index 0 picks the slow speed, 2 the fast one, and any other index, including -1, normal;
        // pauses follow the same mapping.
        string speed = AiSpeedBox.SelectedIndex == 0 ? "lente" : AiSpeedBox.SelectedIndex == 2 ? "rapide" : "normale";
        string pause = AiPauseBox.SelectedIndex == 0 ? "courtes" : AiPauseBox.SelectedIndex == 2 ? "longues" : "normales";
        string line = DisplayNameBox.Text.Trim();
        string spoken = SpokenNameBox.Text.Trim();
        // The spoken name is used when given, otherwise the display name.
        string text = MessagesEditor.DefaultWelcomeText(spoken.Length > 0 ? spoken : line);
        // The button stays disabled during synthesis and is re-enabled in the continuation
        // whatever the outcome.
        AiVoiceTestButton.IsEnabled = false;
        AiVoiceStatus.Text = "Préparation…";
        // Synthesis runs off the UI thread; the continuation goes back through
        // Dispatcher.BeginInvoke because the controls belong to the UI thread.
        System.Threading.Tasks.Task.Run(() =>
        {
            // Si la voix d'IA locale ne répond pas, la voix de Windows lit le texte.
            var wav = Audio.AiVoice.TrySynthesize(text, voice, speed, pause)
                      ?? Audio.VoicemailGreeting.Synthesize(text);
            return Audio.VoicemailGreeting.ToWavBytes(wav);
        }).ContinueWith(task => Dispatcher.BeginInvoke(() =>
        {
            AiVoiceTestButton.IsEnabled = true;
            // A failure in synthesis or WAV conversion is shown as the base exception's message.
            if (task.IsFaulted)
            {
                AiVoiceStatus.Text = "Impossible : " + (task.Exception?.GetBaseException().Message ?? "erreur");
                return;
            }
            try
            {
                // The previous player is stopped before being replaced, so two tests never
                // overlap.
                _aiVoicePlayer?.Stop();
                _aiVoicePlayer = new System.Media.SoundPlayer(new MemoryStream(task.Result));
                _aiVoicePlayer.Play();
                // LastFallbackReason is read after synthesis; otherwise the length is the byte
                // count divided by 16000, so 48,000 bytes show 3 s.
                AiVoiceStatus.Text = Audio.AiVoice.LastFallbackReason != null
                    ? "Lu par la voix de Windows (IA locale indisponible : " + Audio.AiVoice.LastFallbackReason + ")."
                    : "Lecture… (" + Math.Round(task.Result.Length / 16000.0) + " s)";
            }
            catch (Exception ex) { AiVoiceStatus.Text = "Lecture impossible : " + ex.Message; }
        }));
    }

    /// <summary>(Re)charge les réglages d'envoi automatique de SMS dans leur rubrique.</summary>
    private void LoadSms(AppSettings current)
    {
        // Sans la version Pro, le bloc SMS reste visible mais grisé, avec le cadenas.
        bool pro = _license.IsPro;
        // The stored protected secrets feed the connection checks made below.
        _ovhKeyProtected = current.OvhConsumerKeyProtected;
        _twilioTokenProtected = current.TwilioAuthTokenProtected;
        SmsLock.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        SmsPanel.IsEnabled = pro;
        SmsPanel.Opacity = pro ? 1 : 0.55;
        // Any provider value other than "ovh" or "twilio", null included, selects none.
        SmsNoneRadio.IsChecked = current.SmsProvider != "ovh" && current.SmsProvider != "twilio";
        SmsOvhRadio.IsChecked = current.SmsProvider == "ovh";
        SmsTwilioRadio.IsChecked = current.SmsProvider == "twilio";
        _ovhServiceName = current.OvhSmsService ?? "";
        SmsOvhSenderBox.Text = current.OvhSmsSender ?? "";
        TwilioSidBox.Text = current.TwilioAccountSid ?? "";
        TwilioFromBox.Text = current.TwilioFrom ?? "";
        TwilioTokenHint.Visibility = string.IsNullOrEmpty(current.TwilioAuthTokenProtected) ? Visibility.Collapsed : Visibility.Visible;
        _mainSms = (current.Sms ?? new Sms.SmsRules()).Clone();
        MainSmsEditor.EnabledChanged += FillSmsLines;
        // Loading always starts on the main rules page.
        _smsLineIndex = -1;
        ShowSmsRules();
        FillSmsLines();
        SmsStartBox.Text = current.SmsWindowStart;
        SmsEndBox.Text = current.SmsWindowEnd;
        SmsMaxBox.Text = current.SmsMaxPerNumberHours.ToString();
        SmsInternationalBox.IsChecked = current.SmsInternational;
        SmsActiveBox.IsChecked = current.IsSmsActive;
        // Status and provider sections are set first, then senders from the cached list; the async
        // fetch may refresh them later.
        RefreshOvhStatus();
        OnSmsProviderChanged(this, new RoutedEventArgs());
        ShowOvhSenders();
        // Fire-and-forget: returns at its first await and updates the list when the OVH reply
        // arrives.
        LoadOvhSendersAsync();
    }

    /// <summary>
    /// Switches between the connect button and account controls by key presence, then recomputes
    /// the SMS sections.
    /// </summary>
    private void RefreshOvhStatus()
    {
        bool connected = !string.IsNullOrEmpty(_ovhKeyProtected);
        SmsOvhConnectButton.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
        SmsOvhAccount.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        SmsOvhStatus.Text = connected
            ? "Compte connecté. Vos lignes OVHcloud s'ajoutent dans la rubrique Comptes SIP (Ajouter une ligne SIP, puis Ajouter une ligne OVH)."
            : "Connectez votre compte une fois : vous validez sur la page OVHcloud, et AlloDesk peut ensuite ajouter vos lignes et envoyer vos SMS, sans saisir de serveur ni d'identifiant.";
        OvhDisconnectButton.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        UpdateSmsSections();
    }

    /// <summary>
    /// Met à jour la rubrique SMS selon les comptes renseignés ; une mise à jour
    /// en cours n'en relance pas une autre.
    /// </summary>
    private void UpdateSmsSections()
    {
        // Skips calls made before the controls exist, and nested calls, such as a change handler
        // reacting to a checkbox the core has just set.
        if (SmsRulesSection == null || SmsOvhRadio == null || SmsActiveBox == null || SmsActiveContent == null || _updatingSms)
            return;
        _updatingSms = true;
        try
        {
            UpdateSmsSectionsCore();
        }
        finally
        {
            // The flag is reset even if the core throws, so later updates are not blocked.
            _updatingSms = false;
        }
    }

    private void OnTwilioChanged(object sender, RoutedEventArgs e) => UpdateSmsSections();

    private void OnSmsActiveUnchecked(object sender, RoutedEventArgs e)
    {
        // Quand l'utilisateur désactive les SMS lui-même (interrupteur manuel),
        // tous les déclencheurs sont désactivés sur toutes les pages. La
        // désactivation automatique, faute de compte SMS, via _updatingSms
        // n'est pas affectée.
        if (SmsActiveBox.IsEnabled && !_updatingSms)
            ResetAllSmsRules();
        // The sections are recomputed on every uncheck, manual or automatic.
        UpdateSmsSections();
    }

    /// <summary>Désactive tous les déclencheurs de SMS sur toutes les pages de ligne.</summary>
    private void ResetAllSmsRules()
    {
        // Index -1 covers the main rules, then 0 to _lines.Count-1 each extra line, through
        // SmsRulesAt.
        for (int index = -1; index < _lines.Count; index++)
            ResetSmsRules(SmsRulesAt(index));
        ShowSmsRules();
        FillSmsLines();
    }

    /// <summary>Désactive tous les déclencheurs d'un jeu de règles (principal ou ligne).</summary>
    private static void ResetSmsRules(Sms.SmsRules rules)
    {
        rules.Enabled = false;
        rules.OnDoNotDisturb = rules.OnClosed = rules.OnBusy = rules.OnMissed = false;
    }

    private void UpdateSmsSectionsCore()
    {
        // OVH is ready only with a stored key and a non-blank service name; Twilio needs a SID, a
        // sender and a token either typed now or stored.
        bool ovhReady = !string.IsNullOrEmpty(_ovhKeyProtected) && OvhServiceName.Length > 0;
        bool twilioFilled = TwilioSidBox.Text.Trim().Length > 0 && TwilioFromBox.Text.Trim().Length > 0
            && (TwilioTokenInput.Password.Length > 0 || !string.IsNullOrEmpty(_twilioTokenProtected));
        // The Twilio option stays hidden until its fields are filled.
        SmsTwilioRadio.Visibility = twilioFilled ? Visibility.Visible : Visibility.Collapsed;
        // Le compte choisi doit exister ; sinon on bascule sur celui qui l'est.
        if (SmsOvhRadio.IsChecked == true && !ovhReady && twilioFilled) SmsTwilioRadio.IsChecked = true;
        else if (SmsTwilioRadio.IsChecked == true && !twilioFilled && ovhReady) SmsOvhRadio.IsChecked = true;
        else if (SmsOvhRadio.IsChecked != true && SmsTwilioRadio.IsChecked != true)
        {
            // If neither provider is selected, OVH is preferred over Twilio; if neither is ready,
            // the selection is left as is.
            if (ovhReady) SmsOvhRadio.IsChecked = true;
            else if (twilioFilled) SmsTwilioRadio.IsChecked = true;
        }
        bool providerReady = ovhReady || twilioFilled;
        SmsActiveBox.IsEnabled = providerReady;
        // This is the automatic uncheck that OnSmsActiveUnchecked ignores through _updatingSms.
        if (!providerReady) SmsActiveBox.IsChecked = false;
        SmsActiveContent.Visibility = SmsActiveBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // Rules are shown only when the selected provider is itself ready; e.g. Twilio ready but
        // OVH selected without a service hides them.
        bool rulesReady = (SmsOvhRadio.IsChecked == true && ovhReady)
                          || (SmsTwilioRadio.IsChecked == true && twilioFilled);
        SmsRulesSection.Visibility = rulesReady ? Visibility.Visible : Visibility.Collapsed;
        // The notice appears when no provider is ready, or SMS is on while the selected provider
        // is not.
        SmsProviderNotice.Visibility = !providerReady || (SmsActiveBox.IsChecked == true && !rulesReady)
            ? Visibility.Visible : Visibility.Collapsed;
        // The message picks the missing piece: no provider at all, no OVH key, no OVH SMS service,
        // or Twilio identifiers.
        SmsProviderText.Text = !providerReady
            ? "Pour activer les SMS automatiques, connectez d'abord votre compte OVHcloud (avec un compte SMS) dans la rubrique Opérateurs."
            : SmsOvhRadio.IsChecked == true
                ? (string.IsNullOrEmpty(_ovhKeyProtected)
                    ? "Votre compte OVHcloud n'est pas encore connecté. Connectez-le une fois dans la rubrique Opérateurs."
                    : "Aucun compte SMS OVHcloud choisi : commandez des crédits SMS chez OVHcloud, puis choisissez le compte dans la rubrique Opérateurs.")
                : "Indiquez vos identifiants Twilio dans la rubrique Opérateurs.";
    }

    private async void LoadOvhSendersAsync()
    {
        string key = SecretProtector.Unprotect(_ovhKeyProtected);
        // Without a key nothing is fetched.
        if (string.IsNullOrEmpty(key)) return;
        try
        {
            var services = await new Ovh.OvhClient(key).GetSmsServicesAsync();
            _ovhSmsServices = services;
            // Defaults to the first service when none has been chosen yet.
            if (OvhServiceName.Length == 0 && services.Count > 0) _ovhServiceName = services[0].Name;
            ShowOvhSenders();
        }
        catch (Exception) { /* compte pas encore lu : rien à remplacer */ }
    }

    /// <summary>
    /// The blank checks rely on _ovhServiceName never being null, which each assignment keeps with
    /// a "" fallback.
    /// </summary>
    private string OvhServiceName => _ovhServiceName.Trim();

    private void OnOvhServiceChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores events raised while ShowOvhSenders refills the box, and empty selections.
        if (_fillingOvhServices || SmsOvhServiceBox.SelectedIndex < 0 || _ovhSmsServices.Count == 0) return;
        _ovhServiceName = _ovhSmsServices.ElementAtOrDefault(SmsOvhServiceBox.SelectedIndex)?.Name ?? "";
        ShowOvhSenders();
    }

    private void ShowOvhSenders()
    {
        // The flag mutes OnOvhServiceChanged during the refill.
        _fillingOvhServices = true;
        SmsOvhServiceBox.Items.Clear();
        // Each entry shows the name and credits formatted "0.#", so 12.5 shows "12.5" and 40 shows
        // "40".
        foreach (var s in _ovhSmsServices) SmsOvhServiceBox.Items.Add(s.Name + " · " + s.CreditsLeft.ToString("0.#") + " crédits");
        // With no services read but a saved name, the saved name is shown alone as the selection.
        if (_ovhSmsServices.Count == 0 && OvhServiceName.Length > 0)
        {
            SmsOvhServiceBox.Items.Add(OvhServiceName);
            SmsOvhServiceBox.SelectedIndex = 0;
        }
        else
        {
            // A saved name missing from the read list is replaced by the first service; with an
            // empty list FindIndex returns -1, leaving no selection.
            if (_ovhSmsServices.Count > 0 && _ovhSmsServices.All(s => s.Name != OvhServiceName))
                _ovhServiceName = _ovhSmsServices[0].Name;
            SmsOvhServiceBox.SelectedIndex = _ovhSmsServices.FindIndex(s => s.Name == OvhServiceName);
        }
        // The box is only usable when there is more than one service to choose from.
        SmsOvhServiceBox.IsEnabled = _ovhSmsServices.Count > 1;
        _fillingOvhServices = false;
        // Called after the flag is cleared so the sections reflect the final service name.
        UpdateSmsSections();
        var senders = _ovhSmsServices.FirstOrDefault(s => s.Name == OvhServiceName);
        SmsOvhCredits.Text = _ovhSmsServices.Count == 0 && !string.IsNullOrEmpty(_ovhKeyProtected)
            ? "Aucun compte SMS lu sur votre compte OVHcloud."
            : "";
        // La liste des expéditeurs suit le compte SMS choisi.
        MainSmsEditor.SetSenders(senders?.Senders ?? new List<string>());
    }

    /// <summary>
    /// Les identifiants SIP déjà présents : lignes supplémentaires, ligne
    /// principale et ligne en cours d'édition.
    /// </summary>
    private HashSet<string> KnownSipUsers()
    {
        // Comparison ignores case, so differently cased identifiers count as one.
        var users = new HashSet<string>(_lines.Select(l => l.SipUser), StringComparer.OrdinalIgnoreCase);
        if (UserBox.Text.Trim().Length > 0) users.Add(UserBox.Text.Trim());
        // The line being edited is included even if its changes are not committed yet.
        if (_accountIndex > 0 && LineEditor.CurrentUser.Length > 0) users.Add(LineEditor.CurrentUser);
        return users;
    }

    /// <summary>Relit le compte OVHcloud et signale les lignes absentes d'AlloDesk.</summary>
    private async void OnOvhResyncClick(object sender, RoutedEventArgs e)
    {
        string key = SecretProtector.Unprotect(_ovhKeyProtected);
        if (string.IsNullOrEmpty(key)) return;
        // The button is disabled for the whole read and re-enabled in finally.
        OvhSyncButton.IsEnabled = false;
        OvhSyncText.Visibility = Visibility.Visible;
        OvhSyncText.Foreground = Palette.Muted;
        OvhSyncText.Text = "Lecture de votre compte OVHcloud…";
        OvhSyncAddButton.Visibility = Visibility.Collapsed;
        try
        {
            var client = new Ovh.OvhClient(key);
            var lines = await client.GetLinesAsync();
            // La liste des comptes SMS est relue en même temps que les lignes.
            try
            {
                // Only OvhException is absorbed here; other errors reach the outer catch and stop
                // the sync.
                _ovhSmsServices = await client.GetSmsServicesAsync();
            }
            catch (Ovh.OvhException) { /* sans droit SMS : on garde les expéditeurs lus avant */ }
            ShowOvhSenders();
            var known = KnownSipUsers();
            // A line is missing when its service name matches no known SIP identifier, case
            // ignored.
            var missing = lines.Where(l => !known.Contains(l.ServiceName)).ToList();
            OvhSyncText.Foreground = Palette.Ink;
            // Three lines with one missing give a plural count and one listed title; the plural
            // only applies above one.
            OvhSyncText.Text = "Synchronisé à " + DateTime.Now.ToString("HH:mm") + " : " +
                lines.Count + " ligne" + (lines.Count > 1 ? "s" : "") + " sur votre compte OVHcloud" +
                (missing.Count == 0 ? ", toutes déjà dans AlloDesk." :
                ", dont " + missing.Count + " pas encore dans AlloDesk : " + string.Join(", ", missing.Select(l => l.Title)) + ".") +
                (_ovhSmsServices.Count > 0
                    ? " Comptes SMS : " + string.Join(", ", _ovhSmsServices.Select(s => s.Name)) + "."
                    : "");
            OvhSyncAddButton.Visibility = missing.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            OvhSyncText.Foreground = Palette.Red;
            OvhSyncText.Text = "Synchronisation impossible : " + ex.Message;
        }
        finally
        {
            OvhSyncButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Switches to the accounts category, hides the button, then starts the same OVH flow as the
    /// add menu.
    /// </summary>
    private void OnOvhSyncAddClick(object sender, RoutedEventArgs e)
    {
        CategoryList.SelectedIndex = CatAccounts;
        ShowCategory(CatAccounts);
        OvhSyncAddButton.Visibility = Visibility.Collapsed;
        OnOvhConnectClick(sender, e);
    }

    /// <summary>Connexion OVH depuis la rubrique SMS : la clé seule suffit.</summary>
    private void OnSmsOvhConnectClick(object sender, RoutedEventArgs e)
    {
        // The dialog is opened in SMS-only mode with no existing users passed.
        var authorize = new OvhWindow(null, 0, _license.IsPro, smsOnly: true, existingUsers: null)
        {
            Owner = this
        };
        // Cancelling, or getting no key, leaves every setting unchanged.
        if (authorize.ShowDialog() != true || authorize.ConsumerKey == null) return;
        // The key is kept only in protected form, and listeners receive that protected string.
        _ovhKeyProtected = SecretProtector.Protect(authorize.ConsumerKey);
        OvhConnectionChanged?.Invoke(_ovhKeyProtected);
        _ovhSmsServices = authorize.SmsServices;
        _ovhServiceName = authorize.SmsService ?? "";
        // An existing sender is never overwritten; it is only filled when empty.
        if (string.IsNullOrEmpty(SmsOvhSenderBox.Text)) SmsOvhSenderBox.Text = authorize.SmsSender ?? "";
        // Rien d'autre n'existe encore : le compte devient l'outil des SMS sans
        // qu'il y ait de clic supplémentaire à faire.
        if (SmsNoneRadio.IsChecked == true && authorize.SmsService != null)
            SmsOvhRadio.IsChecked = true;
        // Status is refreshed before the service list so the sections see the new key.
        RefreshOvhStatus();
        ShowOvhSenders();
    }

    /// <summary>
    /// Raised with the protected key after a connection from the SMS section.
    /// </summary>
    public event System.Action<string>? OvhConnectionChanged;

    /// <summary>Choisit l'outil qui envoie les messages, et met à jour la rubrique.</summary>
    private void OnSmsProviderChanged(object sender, RoutedEventArgs e) => UpdateSmsSections();
}
