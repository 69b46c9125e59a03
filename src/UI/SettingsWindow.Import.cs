using System.Windows;
using System.Windows.Controls;
using TelephoneSip.Configuration;
using TelephoneSip.Core;

namespace TelephoneSip.UI;

public partial class SettingsWindow
{
    /// <summary>
    /// Raised to ask the host to show the Pro offer; this window only forwards the request.
    /// </summary>
    public event Action? ProRequested;

    /// <summary>
    /// Raised with the contacts chosen for import; returns how many of them were added.
    /// </summary>
    public event Func<List<(string Name, string Number)>, int>? ContactsImportRequested;

    /// <summary>
    /// Raised with the software name after an import, once the form has been pre-filled.
    /// </summary>
    public event Action<string>? Imported;

    /// <summary>
    /// Offer an import before the window is shown (the tray, on its first launch): the settings
    /// open on the Account category, where the account fields sit, already pre-filled.
    /// </summary>
    public void OfferImport(List<ImportSource> sources)
    {
        // Kept in a field so the Loaded handler reads it when the window is shown.
        _offeredImport = sources;
        // The Account entry in the category list maps to AccountsPage in ShowCategory's order.
        CategoryList.SelectedIndex = CatAccounts;
        ShowCategory(CatAccounts);
        // Deferred until the window is on screen and idle, so the import runs after loading.
        Loaded += (_, _) => Dispatcher.BeginInvoke(() => RunImport(_offeredImport),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Import accounts and contacts from another softphone.
    /// </summary>
    private void OnImportClick(object sender, RoutedEventArgs e)
    {
        // Another softphone's own contact list: detected where it is installed, or picked
        // as a file the operator chooses.
        var detected = CompetitorImport.Detect();
        // Nothing detected: fall back to a file the operator picks, and stop if the picker is
        // cancelled.
        if (detected.Count == 0)
        {
            var picked = ImportWindow.PickFile(this);
            if (picked == null)
                return;
            detected.Add(picked);
        }
        RunImport(detected);
    }

    /// <summary>
    /// The detection window, then the chosen accounts pre-filled into the fields and the
    /// contacts merged. Nothing is saved: the operator reviews the whole form and hits Enregistrer.
    /// </summary>
    private void RunImport(List<ImportSource>? sources)
    {
        // Null comes from OfferImport before any source was offered; an empty list has nothing to
        // show.
        if (sources == null || sources.Count == 0)
            return;
        var window = ImportWindow.Run(this, sources);
        // Null means the operator closed the detection window, so nothing is changed.
        if (window == null)
            return;

        var done = new List<string>();
        var accounts = window.SelectedAccounts;
        // An existing main line is never overwritten; every imported account then becomes an extra
        // line.
        if (accounts.Count > 0 && !_hasMain)
        {
            // No main line yet (a first launch): the first account fills the main line's fields.
            var first = accounts[0];
            _hasMain = true;
            // Dropping the stored password forces a new one to be typed, so the saved account
            // never pairs a new user with an old password.
            _mainProtectedPassword = null;
            UserBox.Text = first.User;
            ServerBox.Text = first.Server;
            PortBox.Text = first.Port.ToString();
            // Any transport other than TLS or TCP maps to UDP, index 0.
            TransportBox.SelectedIndex = first.Transport == "TLS" ? 2 : first.Transport == "TCP" ? 1 : 0;
            AuthUserBox.Text = first.AuthUser ?? "";
            ProxyBox.Text = first.OutboundProxy ?? "";
            SrtpBox.IsChecked = first.Srtp;
            if (string.IsNullOrWhiteSpace(DisplayNameBox.Text) && first.DisplayName != null)
                DisplayNameBox.Text = first.DisplayName;
            PasswordInput.Password = "";
            PasswordHint.Visibility = Visibility.Collapsed;
            done.Add($"le compte {first.User}");
        }
        if (accounts.Count > 0)
        {
            var beforeLines = _lines.Count;
            // Skips the first account only when it filled the main line, then leaves out any user
            // already on the main line or an extra line, so importing twice adds no duplicate.
            foreach (var account in accounts.Skip(done.Count > 0 ? 1 : 0)
                                            .Where(a => a.User != UserBox.Text.Trim()
                                                && _lines.All(l => l.SipUser != a.User)))
            {
                _lines.Add(new SipLine
                {
                    Label = string.IsNullOrWhiteSpace(account.Label) ? account.User : account.Label,
                    SipUser = account.User,
                    SipServer = account.Server,
                    SipPort = account.Port,
                    Transport = account.Transport,
                    SipAuthUser = account.AuthUser,
                    OutboundProxy = account.OutboundProxy,
                    CallerDisplayName = account.DisplayName,
                });
            }
            // Counted from the list size, so accounts filtered out as duplicates are not reported,
            // e.g. 3 chosen with 1 already present gives "2 autres comptes".
            var added = _lines.Count - beforeLines;
            RefreshLines();
            if (added > 0)
                done.Add($"{added} autre{(added > 1 ? "s" : "")} compte{(added > 1 ? "s" : "")}");
        }

        var contacts = window.SelectedContacts;
        if (contacts.Count > 0)
        {
            // With no handler attached the count is 0, and the banner still reports "0 contact".
            var added = ContactsImportRequested?.Invoke(contacts) ?? 0;
            done.Add($"{added} contact{(added > 1 ? "s" : "")}");
        }

        ImportBannerText.Text = $"Importé depuis {window.Software} : {string.Join(", ", done)}."
            + (accounts.Count > 0 ? " Saisissez le mot de passe de chaque compte, puis Enregistrer." : "");
        ImportBannerText.FontWeight = FontWeights.SemiBold;
        ImportBannerText.Visibility = Visibility.Visible;

        // The account panel carries the import banner, so the operator sees the result there.
        CategoryList.SelectedIndex = CatAccounts;
        ShowCategory(CatAccounts);
        if (accounts.Count > 0)
        {
            SelectAccount(0);
            PasswordInput.Focus();
        }
        Imported?.Invoke(window.Software);
    }

    /// <summary>
    /// Open straight on the call history.
    /// </summary>
    public void ShowCallsCategory()
    {
        // CatCalls is CallsPage in ShowCategory's panel order.
        CategoryList.SelectedIndex = CatCalls;
        ShowCategory(CatCalls);
    }

    /// <summary>
    /// Open straight on the licence category.
    /// </summary>
    public void ShowLicenceCategory()
    {
        // CatLicence is LicencePage in ShowCategory's panel order.
        CategoryList.SelectedIndex = CatLicence;
        ShowCategory(CatLicence);
    }
}
