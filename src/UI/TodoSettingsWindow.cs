using System;
using System.Windows;
using System.Windows.Controls;
using TelephoneSip.Configuration;
using TelephoneSip.Sms;
using TelephoneSip.Todo;

namespace TelephoneSip.UI;

/// <summary>
/// Notifications de la rubrique Tâches : compte-rendu périodique, rappels d'échéance dépassée,
/// destinataires et moyens d'envoi (e-mail partout, SMS sur Pro).
/// </summary>
public partial class TodoSettingsWindow : Window
{
    private readonly AppSettings _settings;
    private readonly bool _isPro;

    public TodoSettingsWindow(AppSettings settings, bool isPro, bool smsConfigured)
    {
        InitializeComponent();
        _settings = settings;
        _isPro = isPro;
        TimeBox.Attach(RecapTimeBox);
        MailBox.IsChecked = settings.TodoMail;
        MailHostBox.Text = settings.TodoMailHost ?? "";
        MailPortBox.Text = settings.TodoMailPort.ToString();
        MailTlsBox.IsChecked = settings.TodoMailTls;
        MailUserBox.Text = settings.TodoMailUser ?? "";
        // The password is stored protected; a null result from Unprotect leaves the box empty.
        MailPasswordBox.Password = SecretProtector.Unprotect(settings.TodoMailPasswordProtected) ?? "";
        MailFromBox.Text = settings.TodoMailFrom ?? "";
        MailToBox.Text = settings.TodoMailTo ?? "";
        SmsBox.IsChecked = settings.TodoSms;
        SmsNumberBox.Text = settings.TodoSmsNumber ?? "";
        OverdueBox.IsChecked = settings.TodoOverdueAlert;
        // Maps "daily" to 1 and "weekly" to 2. Any other value, null included, selects 0, which
        // Apply saves back as "none".
        RecapBox.SelectedIndex = settings.TodoRecap == "daily" ? 1 : settings.TodoRecap == "weekly" ? 2 : 0;
        RecapTimeBox.Text = settings.TodoRecapTime;
        if (!isPro || !smsConfigured)
        {
            SmsBox.IsEnabled = false;
            SmsHint.Text = !isPro
                ? "Les notifications par SMS font partie d'AlloDesk Pro."
                : "Configurez d'abord l'envoi de SMS dans Paramètres, rubrique SMS.";
        }
        // Calling the handlers directly makes the mail and SMS field groups match the checkboxes
        // loaded above.
        OnMailToggled(this, new RoutedEventArgs());
        OnSmsToggled(this, new RoutedEventArgs());
    }

    public AppSettings? Result { get; private set; }

    private void OnMailToggled(object sender, RoutedEventArgs e)
    {
        // The handler can run before MailFields is assigned, and this guard makes it a no-op then.
        if (MailFields is null) return;
        MailFields.IsEnabled = MailBox.IsChecked == true;
        MailFields.Opacity = MailBox.IsChecked == true ? 1 : 0.55;
    }

    private void OnSmsToggled(object sender, RoutedEventArgs e)
    {
        if (SmsFields is null) return;
        SmsFields.IsEnabled = SmsBox.IsChecked == true;
        SmsFields.Opacity = SmsBox.IsChecked == true ? 1 : 0.55;
    }

    /// <summary>Lit le formulaire dans <paramref name="target"/> ; faux (avec un message) s'il est invalide.</summary>
    private bool Apply(AppSettings target)
    {
        target.TodoMail = MailBox.IsChecked == true;
        target.TodoMailHost = MailHostBox.Text.Trim();
        // An unparsable or out-of-range port falls back to 587, e.g. "abc" or "70000" both give
        // 587.
        target.TodoMailPort = int.TryParse(MailPortBox.Text.Trim(), out int port) && port is > 0 and < 65536 ? port : 587;
        target.TodoMailTls = MailTlsBox.IsChecked == true;
        target.TodoMailUser = MailUserBox.Text.Trim();
        // An empty password box stores null, so clearing it removes the saved password.
        target.TodoMailPasswordProtected = MailPasswordBox.Password.Length == 0 ? null : SecretProtector.Protect(MailPasswordBox.Password);
        target.TodoMailFrom = MailFromBox.Text.Trim();
        target.TodoMailTo = MailToBox.Text.Trim();
        // A checked but disabled SMS box counts as off, so non-Pro or unconfigured setups never
        // save SMS as active.
        target.TodoSms = SmsBox.IsChecked == true && SmsBox.IsEnabled;
        target.TodoSmsNumber = SmsNumberBox.Text.Trim();
        target.TodoOverdueAlert = OverdueBox.IsChecked == true;
        target.TodoRecap = RecapBox.SelectedIndex == 1 ? "daily" : RecapBox.SelectedIndex == 2 ? "weekly" : "none";
        // Normalises to two-digit hours, e.g. "8:05" becomes "08:05". Text that does not parse
        // becomes "08:30".
        target.TodoRecapTime = TimeSpan.TryParse(RecapTimeBox.Text.Trim(), out TimeSpan recapTime) ? recapTime.ToString(@"hh\:mm") : "08:30";
        // The checks run after every field is written, so a failing target is left partly filled.
        // Callers always pass a clone and drop it on failure.
        if (target.TodoMail && (target.TodoMailHost.Length == 0 || target.TodoMailTo.Length == 0))
        {
            MessageText.Text = "E-mail : indiquez au moins le serveur SMTP et le destinataire.";
            return false;
        }
        if (target.TodoSms && SmsEngine.ToMobileE164(target.TodoSmsNumber, true) is null)
        {
            MessageText.Text = "SMS : indiquez un numéro de mobile valide.";
            return false;
        }
        return true;
    }

    private async void OnTestMailClick(object sender, RoutedEventArgs e)
    {
        AppSettings test = _settings.Clone();
        // Forcing mail on makes Apply demand a host and recipient even when the checkbox is off.
        test.TodoMail = true;
        if (!Apply(test)) return;
        MessageText.Text = "Envoi de l'e-mail de test…";
        try
        {
            // The send runs off the UI thread. The message updates after the await run back on the
            // window's thread.
            await System.Threading.Tasks.Task.Run(() => TodoNotifier.SendMail(test, "Tâches : e-mail de test",
                "Si vous lisez ceci, les notifications Tâches par e-mail fonctionnent."));
            MessageText.Text = $"E-mail de test envoyé à {test.TodoMailTo}.";
        }
        catch (Exception ex)
        {
            MessageText.Text = "Envoi impossible : " + ex.Message;
        }
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        AppSettings target = _settings.Clone();
        if (!Apply(target)) return;
        Result = target;
        // Setting DialogResult closes the dialog and reports success to the ShowDialog caller.
        DialogResult = true;
    }
}

/// <summary>Une tâche de la liste, enrichie pour la vue groupée.</summary>
public sealed class TodoRow
{
    public TodoRow(Data.TodoTask task, string group, bool showList)
    {
        Task = task;
        Group = group;
        // The list name is shown only when the caller asks for it and the task has one.
        ShowList = showList && task.HasListName;
    }

    public Data.TodoTask Task { get; }

    public string Group { get; }

    public bool ShowList { get; }
}
