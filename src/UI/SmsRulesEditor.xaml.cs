using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TelephoneSip.Sms;

namespace TelephoneSip.UI;

/// <summary>
/// Édition des SMS automatiques.
///
/// Les déclencheurs sont des cases indépendantes, pas des boutons radio : un
/// appel raté et un appel hors des bureaux appellent la même harmonisation,
/// mais réclament deux réponses différentes ("désolé, on n'a pas pu" ne se
/// dit pas à quelqu'un qui appelle de nuit).
/// </summary>
public partial class SmsRulesEditor : UserControl
{
    private bool _loading;

    public string LineName { get; set; } = "";

    private readonly List<string> _senders = [];

    public SmsRulesEditor()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Expéditeurs que le compte SMS a validés : l'OVHcloud n'envoie jamais un
    /// texte sous un expéditeur non validé, qui repartirait sans bruit.
    /// </summary>
    public void SetSenders(IEnumerable<string> senders)
    {
        // Replacing ItemsSource clears the editable text, so the typed sender is put back
        // afterwards.
        var keep = SenderBox.Text;
        _senders.Clear();
        _senders.AddRange(senders);
        SenderBox.ItemsSource = null;
        SenderBox.ItemsSource = _senders;
        SenderBox.Text = keep;
        UpdateSenderHint();
    }

    /// <summary>L'expéditeur proposé d'office pour un compte qui n'en a pas.</summary>
    public static string DefaultSender(string lineName)
    {
        return SmsRules.DefaultSenderFor(lineName);
    }

    private void OnSenderChanged(object sender, TextChangedEventArgs e)
    {
        UpdateSenderHint();
    }

    /// <summary>
    /// The combo box text only changes after the selection does, so the hint is refreshed
    /// afterwards through the dispatcher.
    /// </summary>
    private void OnSenderSelected(object sender, SelectionChangedEventArgs e)
    {
        // L'élément choisi n'est connu qu'une fois le champ mis à jour.
        Dispatcher.BeginInvoke(new Action(UpdateSenderHint));
    }

    private void UpdateSenderHint()
    {
        if (SenderHint == null) return;
        var sender = SenderBox.Text.Trim();
        // With no sender list loaded, or an empty sender, nothing can be checked, so no warning is
        // shown. Names are compared without regard to case.
        var validated = _senders.Count == 0 || sender.Length == 0
                        || _senders.Exists(x => string.Equals(x, sender, StringComparison.OrdinalIgnoreCase));
        SenderHint.Text = sender.Length == 0
            ? "Vide : un numéro court OVHcloud (l'appelant peut répondre au SMS)."
            : validated
                ? "Nom affiché à la place du numéro sur le téléphone de l'appelant (11 caractères au plus)."
                : "« " + sender + " » n'est pas encore un expéditeur validé de votre compte SMS : " +
                  "créez-le dans l'espace client OVHcloud (Télécom, SMS, Expéditeurs). Sans validation, le SMS ne partira pas.";
        SenderHint.Foreground = validated ? Palette.Muted : Palette.Amber;
    }

    public bool IsEnabledChecked => EnabledBox.IsChecked == true;

    public void Load(SmsRules rules)
    {
        // While _loading is set, OnEnabledChecked keeps the trigger boxes and EnabledChanged is
        // not raised.
        _loading = true;
        EnabledBox.IsChecked = rules.Enabled;
        // A trigger only shows as checked when the rules are enabled.
        OnMissedBox.IsChecked = rules.Enabled && rules.OnMissed;
        OnBusyBox.IsChecked = rules.Enabled && rules.OnBusy;
        OnDndBox.IsChecked = rules.Enabled && rules.OnDoNotDisturb;
        OnClosedBox.IsChecked = rules.Enabled && rules.OnClosed;
        MissedBox.Text = rules.TextFor(SmsTrigger.Missed);
        BusyBox.Text = rules.TextFor(SmsTrigger.Busy);
        DndBox.Text = rules.TextFor(SmsTrigger.DoNotDisturb);
        ClosedBox.Text = rules.TextFor(SmsTrigger.Closed);
        CompanyBox.Text = rules.Company ?? "";
        DelayBox.Text = rules.CallbackDelayMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture);
        LinkBox.Text = rules.BookingLink ?? "";
        // A missing sender is prefilled from the line name. Set LineName before calling Load.
        SenderBox.Text = rules.Sender ?? DefaultSender(LineName);
        UpdateSenderHint();
        _loading = false;
        // The handlers skipped work during loading, so visibility and counters are brought up to
        // date once here.
        OnToggled(this, new RoutedEventArgs());
        OnTextChanged(this, null);
    }

    /// <summary>
    /// Un texte laissé vide est remplacé par le modèle par défaut : un SMS
    /// automatique ne doit jamais partir vide au milieu de la nuit.
    /// </summary>
    /// <returns>Un message d'erreur, ou <c>null</c>.</returns>
    public string? Save(SmsRules rules)
    {
        // The delay must be 5 to 1440 minutes, so at most one day. Every check returns before any
        // field is written, so a rejected form leaves the rules unchanged.
        if (!int.TryParse(DelayBox.Text.Trim(), out var delay) || delay < 5 || delay > 1440)
            return "SMS : le délai de rappel doit être compris entre 5 et 1440 minutes.";

        var sender = SenderBox.Text.Trim();
        // Either a number of 6 to 15 digits with an optional leading +, or a name of 1 + up to 10
        // = 11 characters starting with a letter or digit.
        if (sender.Length > 0 && !Regex.IsMatch(sender, @"^(\+?[0-9]{6,15}|[A-Za-z0-9][A-Za-z0-9 .\-]{0,10})$"))
            return "SMS : l'expéditeur doit faire 11 caractères au plus (lettres, chiffres), ou être un numéro.";

        // Enabled with no trigger would never send anything, so it is refused.
        if (EnabledBox.IsChecked == true
            && OnMissedBox.IsChecked != true && OnBusyBox.IsChecked != true
            && OnDndBox.IsChecked != true && OnClosedBox.IsChecked != true)
            return "SMS" + (LineName.Length > 0 ? " de « " + LineName + " »" : "") +
                   " : cochez au moins un cas d'envoi (appel non décroché, déjà en ligne, Ne pas déranger ou Bureaux fermés).";

        // A sender that matches a validated one is stored with that one's exact spelling. For
        // example, "acme" becomes "ACME".
        rules.Sender = sender.Length == 0
            ? null
            : _senders.Find(x => string.Equals(x, sender, StringComparison.OrdinalIgnoreCase)) ?? sender;

        rules.Enabled = EnabledBox.IsChecked == true;
        rules.OnMissed = OnMissedBox.IsChecked == true;
        rules.OnBusy = OnBusyBox.IsChecked == true;
        rules.OnDoNotDisturb = OnDndBox.IsChecked == true;
        rules.OnClosed = OnClosedBox.IsChecked == true;
        rules.MissedText = Keep(MissedBox.Text,
            "Bonjour {prenom}, {entreprise} n'a pas pu prendre votre appel. Nous vous rappelons vers {heure_rappel}.");
        rules.BusyText = Keep(BusyBox.Text,
            "Bonjour {prenom}, {entreprise} est déjà en ligne. Nous vous rappelons dès que possible, vers {heure_rappel}.");
        rules.DoNotDisturbText = Keep(DndBox.Text,
            "Bonjour {prenom}, {entreprise} n'est pas disponible pour le moment. Nous vous rappelons vers {heure_rappel}.");
        rules.ClosedText = Keep(ClosedBox.Text,
            "Bonjour {prenom}, {entreprise} est fermé pour le moment. Nous vous rappelons dès l'ouverture, {heure_rappel}.");
        rules.Company = CompanyBox.Text.Trim().Length == 0 ? null : CompanyBox.Text.Trim();
        rules.CallbackDelayMinutes = delay;
        rules.BookingLink = LinkBox.Text.Trim().Length == 0 ? null : LinkBox.Text.Trim();
        return null;
    }

    /// <summary>Le modèle par défaut reste lié : on pourra l'améliorer sans toucher aux réglages.</summary>
    private static string? Keep(string text, string defaultText)
    {
        var value = text.Trim();
        // Text equal to the default is stored as null too, so an untouched template keeps
        // following the default.
        return value.Length == 0 || value == defaultText ? null : value;
    }

    private void OnEnabledChecked(object sender, RoutedEventArgs e)
    {
        // When the user turns SMS on, every trigger starts unchecked. Save then makes the user
        // tick at least one.
        if (!_loading)
        {
            OnMissedBox.IsChecked = false;
            OnBusyBox.IsChecked = false;
            OnDndBox.IsChecked = false;
            OnClosedBox.IsChecked = false;
        }

        OnToggled(EnabledBox, e);
    }

    public event Action? EnabledChanged;

    private void OnToggled(object sender, RoutedEventArgs e)
    {
        // EnabledChanged fires only for the user's changes to EnabledBox, whether checked through
        // OnEnabledChecked or unchecked directly.
        if (!_loading && ReferenceEquals(sender, EnabledBox))
            EnabledChanged?.Invoke();
        // InitializeComponent coche EnabledBox (et reçoit donc l'alerte)
        // avant que les blocs du formulaire n'existent : Fields et
        // DetailsGroup sont encore null à ce moment-là.
        if (Fields == null || DetailsGroup == null) return;
        Fields.Visibility = EnabledBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        MissedGroup.Visibility = OnMissedBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        BusyGroup.Visibility = OnBusyBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        DndGroup.Visibility = OnDndBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ClosedGroup.Visibility = OnClosedBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        var anyTrigger = OnMissedBox.IsChecked == true || OnBusyBox.IsChecked == true
                         || OnDndBox.IsChecked == true || OnClosedBox.IsChecked == true;
        DetailsGroup.Visibility = anyTrigger ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Les textes sont mis à jour à mesure que l'on écrit : une "limite SMS"
    /// que l'on découvre après avoir enregistré est une limite que l'on ne lit
    /// pas.
    /// </summary>
    private void OnTextChanged(object sender, TextChangedEventArgs? e)
    {
        // MissedCount is still null while InitializeComponent wires these handlers.
        if (_loading || MissedCount == null) return;
        Count(MissedBox, MissedCount);
        Count(BusyBox, BusyCount);
        Count(DndBox, DndCount);
        Count(ClosedBox, ClosedCount);
    }

    private void Count(TextBox box, TextBlock label)
    {
        // Placeholders are replaced with sample values so the count reflects a realistic message.
        // With no company entered, the line name takes its place.
        var company = CompanyBox.Text.Trim().Length > 0 ? CompanyBox.Text.Trim() : LineName;
        (int characters, int pieces) = SmsEngine.Count(box.Text
            .Replace("{prenom}", "Julien")
            .Replace("{entreprise}", company)
            .Replace("{heure_rappel}", "14 h 30")
            .Replace("{lien_rdv}", LinkBox.Text.Trim()));
        label.Text = characters + " caractères · " + pieces + " SMS" + (pieces > 1 ? " facturés" : "");
        // More than one SMS per message is billed per piece, so it is flagged in amber.
        label.Foreground = pieces > 1 ? Palette.Amber : Palette.Muted;
    }
}
