using System.Windows;
using System.Windows.Controls;
using TelephoneSip.Configuration;

namespace TelephoneSip.UI;

/// <summary>
/// Boîte d'import du logiciel que l'utilisateur a déjà : comptes et contacts,
/// avec proposition de les reprendre. Elle s'ouvre quand AlloDesk trouve une
/// configuration lisible.
/// </summary>
public partial class ImportWindow : Window
{
    /// <summary>
    /// Replaced wholesale when the user picks another file, so the list and the contacts checkbox
    /// always reflect a single set of sources after that.
    /// </summary>
    private List<ImportSource> _sources;
    private List<AccountChoice> _choices = new();

    private ImportWindow(List<ImportSource> sources)
    {
        InitializeComponent();
        _sources = sources;
        Fill();
    }

    /// <summary>Les comptes que l'utilisateur a décidé de reprendre.</summary>
    public List<ImportedAccount> SelectedAccounts =>
        _choices.Where(c => c.Selected).Select(c => c.Account).ToList();

    /// <summary>Les contacts, si l'utilisateur a gardé la case cochée ; sinon rien.</summary>
    public List<(string, string)> SelectedContacts =>
        ContactsBox.IsChecked == true
            ? _sources.SelectMany(s => s.Contacts).ToList()
            : new List<(string, string)>();

    /// <summary>
    /// Two sources from the same software give one name, not "X et X"; with no sources the result
    /// is an empty string.
    /// </summary>
    public string Software => string.Join(" et ", _sources.Select(s => s.Software).Distinct());

    /// <summary>
    /// Ouvre la boîte sur une configuration déjà lue. <c>null</c> si l'utilisateur
    /// reste sur le téléphone vierge.
    /// </summary>
    public static ImportWindow? Run(Window? owner, List<ImportSource> sources)
    {
        var win = new ImportWindow(sources) { Owner = owner };
        if (owner == null)
        {
            win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // Only a confirmed dialog is returned; Cancel, closing the window, or the IsCancel button
        // all give null.
        return win.ShowDialog() == true ? win : null;
    }

    /// <summary>
    /// Choix d'un fichier à la main : <c>microsip.ini</c> (MicroSIP), <c>Config.xml</c>
    /// ou <c>Contacts.xml</c> (Zoiper). <c>null</c> si le fichier ne dit rien.
    /// </summary>
    public static ImportSource? PickFile(Window? owner)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Fichier de configuration de MicroSIP ou de Zoiper",
            Filter = "Configuration MicroSIP ou Zoiper (microsip.ini, Config.xml, Contacts.xml)|*.ini;*.xml|" +
                     "Tous les fichiers|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
        };
        if (dialog.ShowDialog(owner) != true)
        {
            return null;
        }

        // TryRead may return null or an empty source; both are treated alike as an unrecognised
        // file.
        var source = CompetitorImport.TryRead(dialog.FileName);
        if (source == null || source.IsEmpty)
        {
            MessageWindow.Info(owner, "Rien à importer",
                "Ce fichier n'a pas été reconnu. Choisissez le fichier microsip.ini de MicroSIP " +
                "(dossier MicroSIP de vos données d'application) ou Config.xml de Zoiper 5 (dossier Zoiper5).", true);
            return null;
        }

        return source;
    }

    private void Fill()
    {
        // Rebuilt on every Fill, so earlier ticks are lost when another file is loaded; only the
        // first account of the new list comes back checked.
        _choices = _sources.SelectMany(s => s.Accounts.Select(a => new AccountChoice { Account = a, Software = s.Software })).ToList();
        // Le premier compte est coché par défaut.
        if (_choices.Count > 0)
        {
            _choices[0].Selected = true;
        }

        AccountList.ItemsSource = _choices;
        // With no accounts the title and list are hidden together; the chained assignment keeps
        // both in step.
        AccountsTitle.Visibility = AccountList.Visibility = _choices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The one-account-per-line hint only matters when there is a choice, so it shows from two
        // accounts up.
        LinesHint.Visibility = _choices.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

        var contacts = _sources.Sum(s => s.Contacts.Count);
        // With zero contacts the label reads "les 0 contacts", but the checkbox is collapsed on
        // the next line, so it is never seen.
        ContactsBox.Content = contacts == 1 ? "Importer le contact" : $"Importer les {contacts} contacts";
        ContactsBox.Visibility = contacts > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Software is read after _sources is set, so the intro names the newly picked file's
        // software too.
        IntroText.Text = $"AlloDesk a trouvé la configuration de {Software} sur cet ordinateur. " +
                         $"Reprenez vos comptes{(contacts > 0 ? " et vos contacts" : "")} en un clic, sans rien recopier.";
    }

    /// <summary>Une ligne de la liste : un compte, coché ou non, avec d'où il vient.</summary>
    public sealed class AccountChoice
    {
        public ImportedAccount Account { get; init; } = new();
        public string Software { get; init; } = "";
        public bool Selected { get; set; }

        /// <summary>
        /// A blank label falls back to the user name, e.g. label "" and user "201" gives "201 ·
        /// MicroSIP".
        /// </summary>
        public string Title => (string.IsNullOrWhiteSpace(Account.Label) ? Account.User : Account.Label)
                               + " · " + Software;

        /// <summary>Le serveur, plus l'authentification et le proxy s'ils existent.</summary>
        public string Detail => Account.Summary
                                + (Account.AuthUser != null ? " · authentification " + Account.AuthUser : "")
                                + (Account.OutboundProxy != null ? " · proxy " + Account.OutboundProxy : "");
    }

    private void OnOtherFileClick(object sender, RoutedEventArgs e)
    {
        var source = PickFile(this);
        if (source != null)
        {
            // The picked file replaces the automatically found sources instead of adding to them.
            _sources = new List<ImportSource> { source };
            Fill();
        }
    }

    private void OnImportClick(object sender, RoutedEventArgs e)
    {
        // SelectedContacts is empty whenever the box is unchecked, so hidden contacts never count
        // toward this check.
        if (SelectedAccounts.Count == 0 && SelectedContacts.Count == 0)
        {
            MessageWindow.Info(this, "Rien de coché", "Cochez au moins un compte ou les contacts à importer.", false);
            return;
        }
        DialogResult = true;
    }
}
