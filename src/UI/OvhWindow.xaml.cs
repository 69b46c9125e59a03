/*
 * A dialog connects an OVHcloud account and returns either the telephony lines the user picks,
 * with their SIP passwords, or, in SMS-only mode, an SMS account and sender, through public
 * properties the caller reads after DialogResult is true. A main-button click runs ConnectAsync
 * while _step is 0 and FinishAsync once it is 1. ConnectAsync opens the validation page and polls
 * the enrollment until it succeeds, then calls LoadAccountAsync, which fills the list or the SMS
 * step and sets _step. The shared _cancel token stops polling and online calls once the window
 * closes. The attached BoundPassword property lets PasswordBox values reach LineChoice.Password
 * through binding.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using TelephoneSip.Licensing;
using TelephoneSip.Ovh;

namespace TelephoneSip.UI;

/// <summary>
/// Ajouter une ligne OVH en un clic : un bouton ouvre OVHcloud,
/// l'utilisateur accepte une fois, puis on lui propose ses lignes et on les
/// configure toutes seules (serveur, identifiant, mot de passe).
/// </summary>
public partial class OvhWindow : Window
{
    /// <summary>
    /// Upper bound on checked lines; all remaining lines are preselected only when their count does
    /// not exceed it, and the value 1 switches messages to the free-version wording.
    /// </summary>
    private readonly int _maxLines;

    /// <summary>
    /// Gates the SMS controls and whether FinishAsync records any SMS settings.
    /// </summary>
    private readonly bool _smsAllowed;

    /// <summary>
    /// Cancelled when the window closes, so the polling delay and pending client calls stop instead
    /// of running on a closed window.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();

    /// <summary>
    /// Starts as the key handed in, which may be null, and is replaced by the newly requested key
    /// once enrollment succeeds; every OvhClient built here uses it.
    /// </summary>
    private string _consumerKey;

    /// <summary>
    /// Same order as the names put in SmsServiceBox, so OnSmsServiceChanged can look a service up
    /// by SelectedIndex.
    /// </summary>
    private List<OvhSmsService> _smsServices = [];

    /// <summary>
    /// Stays 0 until LoadAccountAsync gets through its steps; if loading fails, it remains 0 and
    /// the next click restarts the connection.
    /// </summary>
    private int _step;

    private readonly bool _smsOnly;

    /// <summary>
    /// Service names already configured; lines whose ServiceName is in this set are hidden from the
    /// list.
    /// </summary>
    private readonly ISet<string> _existingUsers;

    /// <summary>
    /// Filled by FinishAsync and read by the caller after the dialog closes with true.
    /// </summary>
    public List<OvhChosenLine> ChosenLines { get; } = [];

    /// <summary>
    /// A non-null existingKey skips the connect step, and the account is loaded on Loaded instead
    /// of here.
    /// </summary>
    public OvhWindow(string existingKey, int maxLines, bool smsAllowed, bool smsOnly = false, ISet<string> existingUsers = null)
    {
        InitializeComponent();
        _smsOnly = smsOnly;
        _existingUsers = existingUsers ?? new HashSet<string>();
        _maxLines = maxLines;
        _smsAllowed = smsAllowed;
        _consumerKey = existingKey;
        Closed += (_, _) => _cancel.Cancel();

        if (!smsOnly)
        {
            Title = "Ajouter une ligne OVH";
            TitleText.Text = "Ajouter une ligne OVH";
            SubtitleText.Text = "Vos lignes OVHcloud, prêtes à l'emploi : serveur et identifiant se remplissent seuls.";
        }

        // On revient ici une fois l'autorisation donnée sur la page OVH.
        if (existingKey is not null)
        {
            StepConnect.Visibility = Visibility.Collapsed;
            StepLoading.Visibility = Visibility.Visible;
            MainButton.Visibility = Visibility.Collapsed;
            Loaded += async (_, _) => await LoadAccountAsync();
        }
    }

    public string ConsumerKey => _consumerKey;

    public string SmsService { get; private set; }

    public string SmsSender { get; private set; }

    public bool EnableSms { get; private set; }

    public List<OvhSmsService> SmsServices => _smsServices;

    /// <summary>
    /// One list row; KeepPassword and NewPassword exclude each other, and Group holds a distinct
    /// string per row such as "pw0", "pw1".
    /// </summary>
    public sealed class LineChoice : ObservableObject
    {
        public OvhLine Line { get; init; }

        public string Group { get; init; } = "";

        public bool Existing { get; init; }

        public Visibility ExistingVisibility => Existing ? Visibility.Visible : Visibility.Collapsed;

        private bool _selected;

        public bool Selected
        {
            get => _selected;
            set => Set(ref _selected, value);
        }

        private bool _keepPassword;

        public bool KeepPassword
        {
            get => _keepPassword;
            // Setting true clears NewPassword; that clear passes false, so it does not set
            // KeepPassword back and the pair cannot loop.
            set { if (Set(ref _keepPassword, value) && value) NewPassword = false; }
        }

        private bool _newPassword;

        public bool NewPassword
        {
            get => _newPassword;
            set { if (Set(ref _newPassword, value) && value) KeepPassword = false; }
        }

        /// <summary>
        /// Typed by the user, or overwritten by FinishAsync with the generated password once it has
        /// been changed online.
        /// </summary>
        public string Password { get; set; } = "";
    }

    /// <summary>
    /// A null or empty message hides the error text.
    /// </summary>
    private void ShowError(string message)
    {
        ErrorText.Text = message ?? "";
        ErrorText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Clears any earlier error, then dispatches on _step.
    /// </summary>
    private async void OnMainClick(object sender, RoutedEventArgs e)
    {
        ShowError(null);
        if (_step == 0)
        {
            await ConnectAsync();
            return;
        }
        await FinishAsync();
    }

    private async Task ConnectAsync()
    {
        MainButton.IsEnabled = false;
        try
        {
            // Returns the page the user must open to accept the rights, plus the key that becomes
            // usable once they do.
            var (link, key) = await OvhClient.RequestCredentialAsync(_cancel.Token);

            Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            WaitText.Text = "Connectez-vous sur la page OVHcloud qui vient de s'ouvrir et acceptez les droits. AlloDesk attend votre validation…";
            WaitText.Visibility = Visibility.Visible;

            // With the 3-second delay below, this allows about 200 enrollment attempts.
            var limit = DateTime.UtcNow.AddMinutes(10);

            // Three version components, e.g. "2.1.0"; "2.0" when the assembly has no version.
            var version = typeof(OvhWindow).Assembly.GetName().Version?.ToString(3) ?? "2.0";

            while (DateTime.UtcNow < limit)
            {
                // Waiting first means the first attempt comes 3 seconds after the page opens;
                // cancellation throws TaskCanceledException, which the outer catch ignores.
                await Task.Delay(3000, _cancel.Token);
                try
                {
                    // OVHcloud et MODES connaissent ainsi le même appareil.
                    var modesToken = await new OvhModesClient(DeviceId.Value, null).EnrollAsync(key, DeviceId.Name, version, _cancel.Token);
                    // The device and token are stored before the account loads, and ModesToken
                    // exposes the token to the caller.
                    OvhClient.Device = DeviceId.Value;
                    OvhClient.Token = modesToken;
                    ModesToken = modesToken;
                    _consumerKey = key;
                    await LoadAccountAsync();
                    return;
                }
                catch (OvhException)
                {
                    // Pas encore validé : on attend encore.
                }
            }
            // Reached only when ten minutes pass without a successful enrollment.
            ShowError("La validation sur la page OVHcloud n'est pas arrivée. Recommencez quand vous êtes prêt.");
        }
        catch (TaskCanceledException)
        {
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            MainButton.IsEnabled = true;
        }
    }

    public string ModesToken { get; private set; }

    /// <summary>
    /// Loads either the lines or, in SMS-only mode, the SMS services, then switches the dialog to
    /// the choosing step and sets _step to 1.
    /// </summary>
    private async Task LoadAccountAsync()
    {
        MainButton.IsEnabled = false;
        StepConnect.Visibility = Visibility.Collapsed;
        StepLoading.Visibility = Visibility.Visible;
        LoadingText.Text = _smsOnly
            ? "Compte connecté. Chargement de vos comptes SMS OVHcloud…"
            : "Chargement de vos lignes OVHcloud…";
        try
        {
            var client = new OvhClient(_consumerKey);
            List<OvhLine> lines = _smsOnly ? [] : await client.GetLinesAsync(_cancel.Token);
            _smsServices = [];
            if (_smsOnly)
                try { _smsServices = await client.GetSmsServicesAsync(_cancel.Token); }
                catch (OvhException) { }

            // Counted before filtering, so the message can tell "all lines already added" apart
            // from "no lines on the account".
            var total = lines.Count;
            lines = lines.Where(l => !_existingUsers.Contains(l.ServiceName)).ToList();

            StepLoading.Visibility = Visibility.Collapsed;

            var index = 0;
            // ToList runs the projection once, so index gives rows "pw0", "pw1", "pw2" in order;
            // with 3 lines and _maxLines 1, none is preselected, with 1 line it is.
            LinesList.ItemsSource = lines.Select(l => new LineChoice
            {
                Line = l,
                Group = "pw" + index++,
                Selected = lines.Count <= _maxLines,
                KeepPassword = true
            }).ToList();

            LinesIntro.Text = lines.Count > 0
                ? "Cochez les lignes à ajouter dans AlloDesk" + (_maxLines == 1 ? " (une ligne avec la version gratuite ; plusieurs lignes avec AlloDesk Pro)." : ".")
                : total > 0
                    ? "Toutes les lignes de votre compte OVHcloud sont déjà dans AlloDesk. Une ligne commandée récemment chez OVHcloud apparaîtra ici dès qu'elle sera active."
                    : "Aucune ligne de téléphonie n'a été trouvée sur ce compte OVHcloud.";

            StepConnect.Visibility = Visibility.Collapsed;
            StepLines.Visibility = _smsOnly ? Visibility.Collapsed : Visibility.Visible;

            // An SMS-only load that finds no service closes the dialog at once with true,
            // SmsServices empty and EnableSms false.
            if (_smsOnly && _smsServices.Count == 0)
            {
                DialogResult = true;
                return;
            }

            if (_smsOnly && _smsServices.Count > 0)
            {
                StepSms.Visibility = Visibility.Visible;
                SmsServiceBox.ItemsSource = _smsServices.Select(s => s.Name).ToList();
                SmsServiceBox.SelectedIndex = 0;
                // Without Pro, the SMS controls stay visible but disabled.
                SmsBox.IsEnabled = SmsServiceBox.IsEnabled = SmsSenderBox.IsEnabled = _smsAllowed;
                SmsBox.IsChecked = _smsAllowed;
                if (!_smsAllowed)
                    SmsInfo.Text = "Le SMS automatique est une fonction AlloDesk Pro.";
            }
            _step = 1;
            if (_smsOnly)
                {
                    // The box is forced checked even when _smsAllowed is false, but FinishAsync
                    // still records SMS settings only when they are allowed.
                    SmsBox.Visibility = Visibility.Collapsed; // coché automatiquement
                    SmsBox.IsChecked = true;
                    MainButton.Visibility = Visibility.Visible;
                    MainButton.Content = "Utiliser ce compte SMS";
                    MainButton.Tag = FindResource("Icon.Check");
                }
                else
                {
                    MainButton.Content = "Ajouter les lignes cochées";
                    MainButton.Tag = FindResource("Icon.Check");
                    // With nothing left to add, only the cancel button remains, and it reads
                    // "Fermer".
                    MainButton.Visibility = lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                    CancelButton.Content = lines.Count > 0 ? "Annuler" : "Fermer";
                }
        }
        catch (Exception ex)
        {
            // _step is still 0 here, so the next click runs ConnectAsync again.
            StepLoading.Visibility = Visibility.Collapsed;
            ShowError(ex.Message);
        }
        finally
        {
            MainButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The first sender entry stands for the short number; when the service has named senders, the
    /// first of them is preselected, e.g. senders ["X"] give ["Numéro court…", "X"] with index 1.
    /// </summary>
    private void OnSmsServiceChanged(object sender, SelectionChangedEventArgs e)
    {
        var service = _smsServices.ElementAtOrDefault(SmsServiceBox.SelectedIndex);
        if (service is null)
            return;
        var senders = new List<string> { "Numéro court (réponse possible)" };
        senders.AddRange(service.Senders);
        SmsSenderBox.ItemsSource = senders;
        SmsSenderBox.SelectedIndex = service.Senders.Count > 0 ? 1 : 0;
        if (_smsAllowed)
        {
            // The "0.#" format shows 40 as "40" and 12.5 as "12.5".
            SmsInfo.Text = "Crédits restants : " + service.CreditsLeft.ToString("0.#")
                + ". Un SMS au plus par numéro et par jour, uniquement vers les mobiles, entre 8 h 30 et 20 h."
                + " Les textes se règlent dans Paramètres, rubrique SMS.";
        }
    }

    /// <summary>
    /// Checks the selection, confirms any password regeneration, changes passwords online, then
    /// fills ChosenLines and the SMS results and closes with true.
    /// </summary>
    private async Task FinishAsync()
    {
        // A missing or non-list ItemsSource counts as no selection.
        var chosen = (LinesList.ItemsSource as List<LineChoice> ?? [])
            .Where(c => c.Selected)
            .ToList();

        // No checked line is accepted only in SMS-only mode with the SMS box checked.
        if (chosen.Count == 0 && (!_smsOnly || !(SmsBox.IsChecked ?? false)))
        { ShowError("Cochez au moins une ligne.");
            return;
        }
        if (chosen.Count > _maxLines)
        {
            ShowError(_maxLines == 1
                ? "La version gratuite utilise une ligne : cochez-en une seule (plusieurs lignes avec AlloDesk Pro)."
                : "Trop de lignes cochées.");
            return;
        }

        // Mot de passe obligatoire pour chaque ligne retenue.
        foreach (var choice in chosen.Where(c => c.KeepPassword && string.IsNullOrEmpty(c.Password)))
        {
            ShowError("Indiquez le mot de passe SIP de la ligne " + choice.Line.NumberText + ", ou choisissez d'en générer un nouveau.");
            return;
        }

        // Nouveau mot de passe : on prévient bien, c'est une action en ligne.
        var regenerate = chosen.Where(c => c.NewPassword).ToList();
        if (regenerate.Count > 0)
        {
            if (!MessageWindow.Confirm(this,
                    "Nouveau mot de passe SIP",
                    "AlloDesk va changer le mot de passe SIP de " + string.Join(", ", regenerate.Select(r => r.Line.NumberText)) + ". Tout autre téléphone ou logiciel qui utilise cette ligne sera déconnecté. Continuer ?",
                    yesLabel: "Changer le mot de passe",
                    noLabel: "Annuler"))
                return;
        }

        // Re-enabled only on failure, since success closes the dialog.
        MainButton.IsEnabled = false;
        try
        {
            var client = new OvhClient(_consumerKey);

            // Passwords are changed online one line at a time. If one fails, lines already changed
            // keep their new password as the one to use, so a retry does not change it again, and
            // the dialog stays open; ChosenLines is filled afresh on each try.
            ChosenLines.Clear();
            foreach (var choice in chosen)
            {
                var password = choice.Password;
                if (choice.NewPassword)
                {
                    password = GeneratePassword();
                    await client.ChangePasswordAsync(choice.Line, password, _cancel.Token);
                    choice.Password = password;
                    // The KeepPassword setter clears NewPassword, so a retry after a later failure
                    // reuses this password instead of generating another.
                    choice.KeepPassword = true;
                }
                ChosenLines.Add(new OvhChosenLine { Line = choice.Line, Password = password });
            }

            // Le SMS suit la première ligne : c'est elle qu'il faudra cocher.
            if (_smsAllowed
                && (SmsBox.IsChecked ?? false)
                && SmsServiceBox.SelectedItem is string serviceName)
            {
                // Recorded only when SMS is allowed, the box is checked and a service name is
                // selected.
                EnableSms = true;
                SmsService = serviceName;
                // Index 0 is the short-number entry, which leaves SmsSender null.
                SmsSender = SmsSenderBox.SelectedIndex > 0 ? SmsSenderBox.SelectedItem as string : null;
            }

            DialogResult = true;
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            MainButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Draws 16 characters uniformly from a 56-character alphabet that omits I, O, l, o, 0 and 1,
    /// giving about 93 bits of randomness.
    /// </summary>
    private static string GeneratePassword()
    {
        const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";
        return new string(Enumerable.Range(0, 16)
            .Select(_ => letters[RandomNumberGenerator.GetInt32(letters.Length)])
            .ToArray());
    }

    /// <summary>
    /// PasswordBox n'autorise pas de liaison de données : cette propriété
    /// permet de la lier dans le XAML sans toucher au mot de passe en clair
    /// côté code-behind de chaque fenêtre.
    /// </summary>
    public static readonly DependencyProperty BoundPasswordProperty = DependencyProperty.RegisterAttached(
        "BoundPassword", typeof(string), typeof(OvhWindow),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBoundPasswordChanged));
    /// <summary>
    /// Set while OnPasswordChanged pushes the box value into BoundPassword, so the change callback
    /// does not write the same value back into the box.
    /// </summary>
    private static readonly DependencyProperty UpdatingProperty = DependencyProperty.RegisterAttached("Updating", typeof(bool), typeof(OvhWindow));

    public static string GetBoundPassword(DependencyObject d) => (string)d.GetValue(BoundPasswordProperty);
    public static void SetBoundPassword(DependencyObject d, string value) => d.SetValue(BoundPasswordProperty, value);
    /// <summary>
    /// Detaching before assigning Password keeps the assignment from echoing into
    /// OnPasswordChanged, and detaching before re-attaching keeps exactly one subscription per box.
    /// </summary>
    private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PasswordBox box && !(bool)box.GetValue(UpdatingProperty))
        {
            box.PasswordChanged -= OnPasswordChanged;
            box.Password = e.NewValue as string ?? "";
            box.PasswordChanged += OnPasswordChanged;
        }
    }

    /// <summary>
    /// Copies each edit into BoundPassword, which binds two-way by default, so the bound source
    /// receives the new text.
    /// </summary>
    private static void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        box.SetValue(UpdatingProperty, true);
        SetBoundPassword(box, box.Password);
        box.SetValue(UpdatingProperty, false);
    }
}
