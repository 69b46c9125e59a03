/*
 * Builds the SMS part of the settings: one set of SMS rules per line is kept in memory, and a
 * single shared editor shows the rules of the selected line. _smsLineIndex selects that line, with
 * -1 for the main line and 0..N-1 for extra lines; the combo box position is that value plus one.
 * The editor content is written back into the current index's rules before a line switch, a save
 * or a test. After any index change, ShowSmsRules must reload the editor. Connecting OVHcloud can
 * add or update SIP lines and can preselect OVHcloud as the SMS provider.
 */
using System.Windows;
using TelephoneSip.Configuration;
using TelephoneSip.Core;
using TelephoneSip.Licensing;
using TelephoneSip.Sms;

namespace TelephoneSip.UI;

public partial class SettingsWindow
{
    // --- Onglet SMS ---

    private bool SaveSms(AppSettings result)
    {
        // The OVHcloud key is taken from the field rather than from an input box, because only the
        // connect and disconnect handlers change it.
        result.OvhConsumerKeyProtected = _ovhKeyProtected;
        result.SmsActive = SmsActiveBox.IsChecked == true;
        // If neither radio button is checked, the provider is "", and the checks below treat that
        // as no provider.
        result.SmsProvider = SmsOvhRadio.IsChecked == true ? "ovh" : SmsTwilioRadio.IsChecked == true ? "twilio" : "";
        result.OvhSmsService = Clean(OvhServiceName);
        result.OvhSmsSender = Clean(SmsOvhSenderBox.Text);
        result.TwilioAccountSid = Clean(TwilioSidBox.Text);
        result.TwilioFrom = Clean(TwilioFromBox.Text);
        // An empty token box keeps the previously protected token, so leaving the field blank does
        // not erase a stored Auth Token.
        result.TwilioAuthTokenProtected = TwilioTokenInput.Password.Length > 0 ? SecretProtector.Protect(TwilioTokenInput.Password) : _twilioTokenProtected;

        // The editor must be saved into the selected line's rules first, or its unsaved edits
        // would be missing from the clones below. Save returns an error text or null.
        string? rulesError = MainSmsEditor.Save(SmsRulesAt(_smsLineIndex));
        if (rulesError is not null)
        {
            ShowError(rulesError, CatSms);
            return false;
        }
        // Cloning keeps result from sharing rule objects with the window's working copies. The
        // loop stops at the shorter of the two lists.
        result.Sms = _mainSms.Clone();
        for (int i = 0; i < result.ExtraLines.Count && i < _lines.Count; i++)
            result.ExtraLines[i].Sms = SmsRulesAt(i).Clone();

        // When SMS is switched off globally, every line's rules go through ResetSmsRules. A line
        // with null Sms gets a new SmsRules first.
        if (result.SmsActive != true)
        {
            ResetSmsRules(result.Sms);
            foreach (SipLine line in result.ExtraLines)
                ResetSmsRules(line.Sms ??= new SmsRules());
        }

        TimeSpan? start = AvailabilitySchedule.ParseTime(SmsStartBox.Text);
        TimeSpan? end = AvailabilitySchedule.ParseTime(SmsEndBox.Text);
        // End must be strictly after start, so 20:00 to 08:30 is rejected, and so is 08:30 to
        // 08:30.
        if (start is null || end is null || end <= start)
        {
            ShowError("SMS : indiquez une plage d'envoi valide, par exemple 08:30 et 20:00.", CatSms);
            return false;
        }
        // The accepted range is 1 to 720 inclusive; "0", "721" and non-numeric text all fail.
        if (!int.TryParse(SmsMaxBox.Text.Trim(), out int hours) || hours is < 1 or > 720)
        {
            ShowError("SMS : le délai entre deux SMS au même numéro doit être compris entre 1 et 720 heures.", CatSms);
            return false;
        }
        // A provider is required only when SMS is active and at least one line has SMS enabled.
        // The error points to the operators category.
        if (result.SmsActive == true && (result.Sms.Enabled || result.ExtraLines.Any(l => l.Sms?.Enabled == true)))
        {
            if (result.SmsProvider == "")
            {
                ShowError("SMS : choisissez le fournisseur qui enverra les SMS (OVHcloud ou Twilio).", CatOperators);
                return false;
            }
        }
        // These credential checks run whenever a provider is selected, even when SMS is inactive.
        if (result.SmsProvider == "ovh" && (result.OvhConsumerKeyProtected is null || result.OvhSmsService is null))
        {
            ShowError("SMS : connectez votre compte OVHcloud et indiquez le compte SMS à utiliser.", CatOperators);
            return false;
        }
        if (result.SmsProvider == "twilio" && (result.TwilioAccountSid is null || result.TwilioFrom is null || result.TwilioAuthTokenProtected is null))
        {
            ShowError("SMS : indiquez l'Account SID, l'Auth Token et le numéro d'envoi Twilio.", CatOperators);
            return false;
        }
        // These fields are written only after all checks pass. An earlier return leaves result
        // with the provider and rules fields already set.
        result.SmsWindowStart = AvailabilitySchedule.Format(start.Value);
        result.SmsWindowEnd = AvailabilitySchedule.Format(end.Value);
        result.SmsMaxPerNumberHours = hours;
        result.SmsInternational = SmsInternationalBox.IsChecked == true;
        return true;
    }

    /// <summary>
    /// Whitespace-only text becomes null, so the null checks in SaveSms catch blank fields.
    /// </summary>
    private static string? Clean(string text)
        => text.Trim().Length == 0 ? null : text.Trim();

    // Les règles de SMS sont propres à chaque ligne : index -1 = ligne principale, index 0..N-1 = lignes supplémentaires.
    private SmsRules SmsRulesAt(int index)
        => index < 0 || index >= _lines.Count ? _mainSms : (_lines[index].Sms ??= new SmsRules());

    /// <summary>
    /// An out-of-range index means the main line, which uses the typed display name or a default
    /// label. An extra line uses its caller display name, or else its DisplayLabel.
    /// </summary>
    private string SmsLineName(int index)
    {
        if (index < 0 || index >= _lines.Count)
        {
            string typed = DisplayNameBox.Text.Trim();
            return typed.Length > 0 ? typed : "Ligne principale";
        }
        SipLine line = _lines[index];
        return string.IsNullOrWhiteSpace(line.CallerDisplayName) ? line.DisplayLabel : line.CallerDisplayName!;
    }

    // Affiche dans l'éditeur les règles de la ligne choisie (et lui donne son nom pour les textes).
    private void ShowSmsRules()
    {
        MainSmsEditor.LineName = SmsLineName(_smsLineIndex);
        MainSmsEditor.Load(SmsRulesAt(_smsLineIndex));
    }

    // La liste des lignes de l'onglet SMS ; chaque ligne indique si son SMS est activé.
    private void FillSmsLines()
    {
        // Returns early while SmsLineBox is still null.
        if (SmsLineBox == null) return;
        // The flag makes OnSmsLineChanged ignore the selection changes caused by refilling the
        // list.
        _fillingSmsLines = true;
        SmsLineBox.Items.Clear();
        SmsLineBox.Items.Add(SmsLineText(-1, UserBox.Text.Trim()));
        for (int i = 0; i < _lines.Count; i++)
            SmsLineBox.Items.Add(SmsLineText(i, _lines[i].SipUser ?? ""));
        // If the selected extra line no longer exists, the selection falls back to the main line
        // and the editor is reloaded.
        if (_smsLineIndex >= _lines.Count)
        {
            _smsLineIndex = -1;
            ShowSmsRules();
        }
        SmsLineBox.SelectedIndex = _smsLineIndex + 1;
        _fillingSmsLines = false;
        // The line selector is hidden when there is only the main line.
        SmsLineRow.Visibility = _lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private string SmsLineText(int index, string user)
    {
        // "0033123456789" becomes "0123456789" before formatting; other values are formatted as
        // they are.
        string number = PhoneNumberFormatter.Format(user.StartsWith("0033") ? "0" + user[4..] : user);
        // For the line being edited, the state comes from the editor checkbox, because it may not
        // yet be saved into its rules.
        bool enabled = index == _smsLineIndex ? MainSmsEditor.IsEnabledChecked : SmsRulesAt(index).Enabled;
        return SmsLineName(index) + (number.Length > 0 ? " · " + number : "") + (enabled ? "   (SMS activé)" : "   (SMS désactivé)");
    }

    private void OnSmsLineChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores changes made during a refill or when nothing is selected.
        if (_fillingSmsLines || SmsLineBox.SelectedIndex < 0) return;
        int index = SmsLineBox.SelectedIndex - 1;
        if (index == _smsLineIndex) return;
        // The current line is saved before switching. On a validation error, the old selection is
        // restored under the flag so this handler does not run again.
        string? error = MainSmsEditor.Save(SmsRulesAt(_smsLineIndex));
        if (error is not null)
        {
            _fillingSmsLines = true;
            SmsLineBox.SelectedIndex = _smsLineIndex + 1;
            _fillingSmsLines = false;
            ShowError(error, CatSms);
            return;
        }
        _smsLineIndex = index;
        ShowSmsRules();
        // The list is refilled so each label shows the updated enabled state.
        FillSmsLines();
    }

    // Enregistre dans la ligne choisie les règles en cours dans l'éditeur.
    private void CommitSmsEditor() => MainSmsEditor.Save(SmsRulesAt(_smsLineIndex));

    private void OnOvhConnectClick(object sender, RoutedEventArgs e)
    {
        bool needsMain = UserBox.Text.Trim().Length == 0;
        // Pro allows 20 lines. Otherwise, 1 line is allowed only while the main user is empty;
        // else 0, and the dialog is blocked.
        int maxLines = _license.IsPro ? 20 : needsMain ? 1 : 0;
        if (maxLines == 0)
        {
            MessageWindow.Info(this, "Plusieurs lignes", "Votre ligne principale est déjà configurée. Ajouter d'autres lignes depuis OVHcloud est une fonction AlloDesk Pro.");
            return;
        }
        // An empty stored key is passed as null, so the dialog starts without a connection.
        string currentKey = SecretProtector.Unprotect(_ovhKeyProtected) ?? "";
        var win = new OvhWindow(string.IsNullOrEmpty(currentKey) ? null : currentKey, maxLines, _license.IsPro, false, KnownSipUsers()) { Owner = this };
        if (win.ShowDialog() != true || win.ConsumerKey == null) return;

        // The key is protected again and listeners are notified only when the key actually
        // changed.
        if (SecretProtector.Unprotect(_ovhKeyProtected) != win.ConsumerKey)
        {
            _ovhKeyProtected = SecretProtector.Protect(win.ConsumerKey);
            OvhConnectionChanged?.Invoke(_ovhKeyProtected);
        }

        // The first chosen line fills an empty main line; later lines are compared against the
        // UserBox value just set. A match updates the main line, a known extra line is updated,
        // and anything else is appended.
        foreach (OvhChosenLine chosen in win.ChosenLines)
        {
            if (UserBox.Text.Trim().Length == 0)
            {
                _hasMain = true;
                _mainProtectedPassword = null;
                UserBox.Text = chosen.Line.ServiceName;
                ServerBox.Text = chosen.Line.Domain;
                PortBox.Text = "5060";
                TransportBox.SelectedIndex = 0;
                PasswordInput.Password = chosen.Password;
                if (DisplayNameBox.Text.Trim().Length == 0 && chosen.Line.Description.Length > 0 && chosen.Line.Description != chosen.Line.ServiceName)
                    DisplayNameBox.Text = chosen.Line.Description;
            }
            else if (UserBox.Text.Trim() == chosen.Line.ServiceName)
            {
                ServerBox.Text = chosen.Line.Domain;
                PasswordInput.Password = chosen.Password;
            }
            else
            {
                SipLine? existing = _lines.FirstOrDefault(l => l.SipUser == chosen.Line.ServiceName);
                if (existing != null)
                {
                    existing.SipServer = chosen.Line.Domain;
                    existing.ProtectedPassword = SecretProtector.Protect(chosen.Password);
                    // The account selector puts the main line first, hence the minus one. The line
                    // editor is reloaded so it shows the new server and password.
                    if (_accountIndex - 1 == _lines.IndexOf(existing)) LineEditor.Load(existing);
                }
                else
                {
                    var line = new SipLine
                    {
                        Label = chosen.Line.Title,
                        SipUser = chosen.Line.ServiceName,
                        SipServer = chosen.Line.Domain,
                        SipPort = 5060,
                        Transport = "UDP",
                        ProtectedPassword = SecretProtector.Protect(chosen.Password),
                        Enabled = true
                    };
                    // mêmes règles d'appels que la ligne principale ; le SMS de la nouvelle ligne part de règles vierges
                    line.CopyRulesFrom(_original);
                    line.Sms = new SmsRules();
                    _lines.Add(line);
                }
            }
        }

        // The line list changed, so the line views are refreshed.
        RefreshLines();
        if (win.EnableSms)
        {
            SmsOvhRadio.IsChecked = true;
            _ovhServiceName = win.SmsService ?? "";
            SmsOvhSenderBox.Text = win.SmsSender ?? "";
        }
        RefreshOvhStatus();
        LoadOvhSendersAsync();
        MessageWindow.Info(this, "Compte OVHcloud connecté", $"{(win.ChosenLines.Count > 0 ? win.ChosenLines.Count + " ligne(s) configurée(s). " : "")}{(win.EnableSms ? "Le SMS automatique utilisera votre compte SMS OVHcloud (textes dans la rubrique SMS). " : "")}Cliquez sur Enregistrer pour appliquer.");
    }

    private void OnOvhDisconnectClick(object sender, RoutedEventArgs e)
    {
        if (!MessageWindow.Confirm(this, "Déconnecter OVHcloud", "Le jeton de connexion à votre compte OVHcloud sera supprimé de cet ordinateur. Les lignes déjà configurées restent en place ; les SMS par OVHcloud s'arrêtent.", "Déconnecter", "Annuler"))
            return;
        _ovhKeyProtected = null;
        OvhConnectionChanged?.Invoke(null);
        // The provider falls back to none only if OVHcloud was the selected provider.
        if (SmsOvhRadio.IsChecked == true) SmsNoneRadio.IsChecked = true;
        RefreshOvhStatus();
    }

    private async void OnSmsTestClick(object sender, RoutedEventArgs e)
    {
        // Working on a copy of _original means a test never changes the settings that get applied.
        AppSettings candidate = _original.Clone();
        // Clone is shallow: the lines are copied too, or SaveSms would write into the live ones.
        candidate.ExtraLines = candidate.ExtraLines.Select(line => line.Clone()).ToList();
        // SaveSms validates and fills the copy; on failure it has already shown the error, and no
        // SMS is sent. It also saves the editor into the current line's rules.
        if (!SaveSms(candidate)) return;
        SmsTestStatus.Text = "Envoi…";
        SmsRules rules = SmsRulesAt(_smsLineIndex);
        // The missed-call template is rendered with the test number and the candidate schedule,
        // then a marker suffix is appended.
        string text = SmsEngine.Render(rules.TextFor(SmsTrigger.Missed), rules, MainSmsEditor.LineName, SmsTestBox.Text, SmsTrigger.Missed, AvailabilitySchedule.FromSettings(candidate), DateTime.Now) + " (essai AlloDesk)";
        try
        {
            // SendTestAsync returns the sender it used. The handler is async void, so any failure
            // is caught here and shown as status text.
            string usedSender = await SmsEngine.SendTestAsync(candidate, SmsTestBox.Text, text, rules.Sender);
            SmsTestStatus.Text = "SMS d'essai envoyé (" + usedSender + ") : « " + text + " »";
        }
        catch (Exception ex)
        {
            SmsTestStatus.Text = "Envoi impossible : " + ex.Message;
        }
    }
}
