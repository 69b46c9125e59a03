/*
 * Shows the address book as two tabs, people and companies, each with a filtered list of
 * expandable rows, plus a detail sheet that is built in code. Reload reads the three repositories
 * into _all and _companyList and hands both to ContactDirectory. It then either rebuilds the list
 * rows through ApplyFilter or rebuilds the open sheet through RefreshDetail. The open sheet is
 * tracked by _detailContactId or _detailCompanyId and by the visibility of DetailScroll; ShowList
 * clears all three. Edits happen in modal editor windows, and a successful edit triggers Reload.
 * Calls, blocking and company filtering are raised as events for the host window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using TelephoneSip.Core;
using TelephoneSip.Data;
using Ellipse = System.Windows.Shapes.Ellipse;

namespace TelephoneSip.UI;

public partial class ContactsView : UserControl
{
    /// <summary>
    /// Source of contacts for loading, favorite toggles, deletion, CSV import and the contact
    /// editor.
    /// </summary>
    private readonly ContactRepository _repository;
    /// <summary>
    /// Source of companies; it is also passed to the contact editor and to the logo synchronisation
    /// started in Reload.
    /// </summary>
    private readonly CompanyRepository _companies;
    private readonly RelationTypeRepository _relationTypes;
    /// <summary>
    /// Full contact list from the last Reload, never filtered in place; ApplyFilter derives new row
    /// lists from it on every pass. Empty if loading failed.
    /// </summary>
    private List<Contact> _all = new();
    /// <summary>
    /// Full company list from the last Reload; PeopleOf joins it to _all by company Id.
    /// </summary>
    private List<Company> _companyList = new();
    /// <summary>
    /// Selects which tab ApplyFilter renders. Opening a sheet also sets it, so Back lands on the
    /// tab matching that sheet.
    /// </summary>
    private bool _companiesMode;
    /// <summary>
    /// Read only when a contact sheet is built or a contact editor is opened. Changing it does not
    /// rebuild a sheet that is already shown.
    /// </summary>
    private bool _timeTracking;
    /// <summary>
    /// Id of the contact whose sheet is open. At most one of the two detail ids is non-null; each
    /// Show*Detail sets one and clears the other.
    /// </summary>
    private long? _detailContactId;
    private long? _detailCompanyId;
    /// <summary>
    /// Keys of collapsed groups: "p" plus a contact Id, or "c" plus a company Id, so collapsing
    /// company 12 adds "c12". Groups are expanded unless listed here, and the set outlives the row
    /// objects that ApplyFilter recreates.
    /// </summary>
    private readonly HashSet<string> _collapsed = new();

    public ContactsView(
        ContactRepository repository, CompanyRepository companies, RelationTypeRepository relationTypes)
    {
        // Must run before Reload, which reads and writes the named elements created by the XAML.
        InitializeComponent();
        _repository = repository;
        _companies = companies;
        _relationTypes = relationTypes;
        // The first load also renders the list and starts the logo synchronisation.
        Reload(null);
    }

    /// <summary>Active l'affichage du dossier et du taux horaire dans les fiches.</summary>
    public void SetTimeTracking(bool enabled)
    {
        _timeTracking = enabled;
    }

    /// <summary>Bascule l'onglet Personnes / Entreprises (depuis le menu de la
    /// liste d'appels, ou côté callback).</summary>
    public void SetMode(bool companies)
    {
        // Nothing to do when the requested tab is already showing its list. When a sheet is open,
        // even the same tab falls through so that the view returns to the list.
        if (_companiesMode == companies && !DetailShown)
        {
            return;
        }

        _companiesMode = companies;
        if (DetailShown)
        {
            // ShowList ends with ApplyFilter, so returning here avoids rendering twice.
            ShowList();
            return;
        }

        ApplyFilter(null);
    }

    private void ApplyFilter(long? selectId)
    {
        // The trimmed text drives every text match; an empty query disables text filtering
        // entirely.
        var query = SearchBox.Text.Trim();
        // The digit form of the query, as returned by PhoneNumberFormatter.DigitsOnly, is what
        // company number keys are compared against.
        var digits = PhoneNumberFormatter.DigitsOnly(query);
        // IsChecked is a nullable bool; comparing with true treats an unset state as off.
        var favoritesOnly = FavoritesChip.IsChecked == true;

        // The title, subtitle, icon, New button and visible list all follow _companiesMode, so one
        // call restyles the whole header after a tab switch.
        TitleText.Text = _companiesMode ? "Entreprises" : "Personnes";
        SubtitleText.Text = _companiesMode
            ? "Les entreprises de votre carnet et les personnes qui y travaillent"
            : "Retrouvez et gérez vos contacts";
        TitleIcon.Data = (Geometry)FindResource(_companiesMode ? "Icon.Building" : "Icon.Users");
        NewButton.Content = _companiesMode ? "Nouvelle entreprise" : "Nouvelle personne";
        NewButton.ToolTip = _companiesMode
            ? "Créer une fiche entreprise"
            : "Ajouter une personne au carnet";
        PeopleList.Visibility = _companiesMode ? Visibility.Collapsed : Visibility.Visible;
        CompanyList.Visibility = _companiesMode ? Visibility.Visible : Visibility.Collapsed;
        // Import and export deal with contacts only, so their buttons are hidden on the companies
        // tab.
        ImportButton.Visibility = _companiesMode ? Visibility.Collapsed : Visibility.Visible;
        ExportButton.Visibility = _companiesMode ? Visibility.Collapsed : Visibility.Visible;
        // Counted over the unfiltered list, so the chip shows the total number of favorites
        // whatever the current search is.
        FavoriteCountText.Text = (_companiesMode
            ? _companyList.Count(c => c.IsFavorite)
            : _all.Count(c => c.IsFavorite)).ToString();

        if (_companiesMode)
        {
            IEnumerable<Company> companyFiltered = _companyList;
            // The favorites filter is applied before the text filter. Both are lazy Where clauses
            // that run only when ToList is called below.
            if (favoritesOnly)
            {
                companyFiltered = companyFiltered.Where(c => c.IsFavorite);
            }

            if (query.Length > 0)
            {
                // A company matches on its name or city (culture rules, case ignored), its SIRET
                // (exact ordinal), its website (ordinal, case ignored), a number key containing
                // the digits, or the name of any attached person. The number test requires at
                // least two digits, so a query such as "a1" does not match every number that
                // contains a 1.
                companyFiltered = companyFiltered.Where(c =>
                    c.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                    || (c.City?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false)
                    || (c.Siret?.Contains(query, StringComparison.Ordinal) ?? false)
                    || (c.Website?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (digits.Length >= 2 && c.Numbers.Any(n => n.Key.Contains(digits, StringComparison.Ordinal)))
                    || PeopleOf(c).Any(p => p.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)));
            }

            // Each row gets its people from PeopleOf and its expansion state from _collapsed, so a
            // group the user collapsed stays collapsed after a search or reload.
            var companies = companyFiltered
                .Select(c => new CompanyRow(c, PeopleOf(c)) { IsExpanded = !_collapsed.Contains("c" + c.Id) })
                .ToList();
            CompanyList.ItemsSource = companies;
            // The message is chosen in order. With no companies at all it invites the user to
            // create one. With favorites only and at least one favorite, it reports a search
            // mismatch. With favorites only and none marked, it says there are no favorites.
            // Otherwise it reports a mismatch. For example, chip on and three companies none
            // favorite gives "Aucune entreprise en favori."
            EmptyState.Text = _companyList.Count == 0
                ? "Aucune entreprise pour l'instant : indiquez une entreprise dans la fiche d'une personne, ou créez-en une."
                : favoritesOnly && _companyList.Any(c => c.IsFavorite)
                    ? "Aucune entreprise ne correspond à votre recherche."
                    : favoritesOnly
                        ? "Aucune entreprise en favori."
                        : "Aucune entreprise ne correspond à votre recherche.";
            EmptyState.Visibility = companies.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Count label: 0 gives "Aucune entreprise", 1 gives "1 entreprise", 5 gives "5
            // entreprises".
            CountText.Text = companies.Count == 0
                ? "Aucune entreprise" : companies.Count == 1 ? "1 entreprise" : $"{companies.Count} entreprises";
            // Stops here so the people branch below does not overwrite the list, empty state and
            // count.
            return;
        }

        IEnumerable<Contact> filtered = _all;
        if (favoritesOnly)
        {
            filtered = filtered.Where(c => c.IsFavorite);
        }

        if (query.Length > 0)
        {
            // Contact matching is delegated to ContactDirectory.Matches with both the raw query
            // and its digits; the directory was loaded with the current lists in Reload.
            filtered = filtered.Where(c => ContactDirectory.Matches(c, query, digits));
        }

        // Same collapse rule as companies, with the "p" key prefix.
        var people = filtered
            .Select(c => new PersonRow(c) { IsExpanded = !_collapsed.Contains("p" + c.Id) })
            .ToList();
        PeopleList.ItemsSource = people;

        // Same message choice as the companies branch, worded for people.
        EmptyState.Text = _all.Count == 0
            ? "Vous n'avez aucun contact."
            : favoritesOnly && _all.Any(c => c.IsFavorite)
                ? "Aucune personne ne correspond à votre recherche."
                : favoritesOnly
                    ? "Aucune personne en favori."
                    : "Aucune personne ne correspond à votre recherche.";
        EmptyState.Visibility = people.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        CountText.Text = people.Count == 0
            ? "Aucune personne" : people.Count == 1 ? "1 personne" : $"{people.Count} personnes";
    }

    /// <summary>Personnes rattachées à une entreprise (fiche principale ou
    /// rattachements multiples).</summary>
    private List<Contact> PeopleOf(Company company) => _all
        .Where(c => c.CompanyId == company.Id || c.CompanyRefs.Any(r => r.Id == company.Id))
        .ToList();

    // L'en-tête d'un groupe replie / déplie sa liste ; un double clic sur
    // l'en-tête ouvre la fiche. Les clics sur ses boutons sont ignorés.
    private static bool FromButton(MouseButtonEventArgs e)
    {
        // Walks up from the element actually clicked. It uses the visual parent for Visual nodes
        // and the logical parent for others, such as text content elements, for which
        // VisualTreeHelper.GetParent would throw. The walk ends at the root, where the parent is
        // null.
        for (DependencyObject? d = e.OriginalSource as DependencyObject; d != null;
             d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
        {
            // Any ButtonBase ancestor counts, including toggle and repeat buttons, so clicks on
            // the row's action buttons never toggle or open the group.
            if (d is ButtonBase)
            {
                return true;
            }
        }

        return false;
    }

    private void OnPersonHeaderClick(object sender, MouseButtonEventArgs e)
    {
        // Ignores clicks that came from a button or from a header whose DataContext is not a
        // PersonRow.
        if (FromButton(e) || (sender as FrameworkElement)?.DataContext is not PersonRow row)
        {
            return;
        }

        // The first click of a double click arrives with ClickCount 1 and toggles the group; the
        // second click, with ClickCount 2, opens the sheet.
        if (e.ClickCount >= 2)
        {
            ShowContactDetail(row.Contact);
            return;
        }

        // The setter raises the change notifications that refresh the chevron and child list.
        // Remember records the new state so that the next ApplyFilter keeps it.
        row.IsExpanded = !row.IsExpanded;
        Remember("p" + row.Contact.Id, row.IsExpanded);
    }

    private void OnCompanyHeaderClick(object sender, MouseButtonEventArgs e)
    {
        if (FromButton(e) || (sender as FrameworkElement)?.DataContext is not CompanyRow row)
        {
            return;
        }

        if (e.ClickCount >= 2)
        {
            ShowCompanyDetail(row.Company);
            return;
        }

        row.IsExpanded = !row.IsExpanded;
        Remember("c" + row.Company.Id, row.IsExpanded);
    }

    /// <summary>
    /// Only collapsed groups are stored: expanding removes the key and collapsing adds it. The
    /// HashSet makes repeated adds or removes harmless.
    /// </summary>
    private void Remember(string key, bool expanded)
    {
        if (expanded)
        {
            _collapsed.Remove(key);
        }
        else
        {
            _collapsed.Add(key);
        }
    }

    private void OnSubCompanyViewClick(object sender, RoutedEventArgs e)
    {
        // Child rows inside an expanded group are bound straight to a Company or Contact rather
        // than to a row wrapper, hence the direct type test.
        if ((sender as FrameworkElement)?.DataContext is Company company)
        {
            ShowCompanyDetail(company);
        }
    }

    private void OnSubPersonViewClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is Contact contact)
        {
            ShowContactDetail(contact);
        }
    }

    private void OnSubPersonCallClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is Contact contact)
        {
            // With no subscriber the request is dropped; the host window places the call.
            CallRequested?.Invoke(contact.Number);
        }
    }

    private void OnRowMailClick(object sender, RoutedEventArgs e)
    {
        // The property pattern needs a non-null contact whose HasEmail is true before MailTo is
        // opened.
        if (ContactOf(sender) is { HasEmail: true } contact)
        {
            OpenUrl(contact.MailTo);
        }
    }

    private void OnCompanyMailClick(object sender, RoutedEventArgs e)
    {
        if (CompanyOf(sender) is { HasEmail: true } company)
        {
            OpenUrl(company.MailTo);
        }
    }

    private void OnCompanyCallClick(object sender, RoutedEventArgs e)
    {
        // A blank or missing company phone does nothing; the ! after the whitespace check only
        // satisfies nullable analysis.
        if (CompanyOf(sender) is { } company && !string.IsNullOrWhiteSpace(company.Phone))
        {
            CallRequested?.Invoke(company.Phone!);
        }
    }

    private void OnCompanyFavoriteClick(object sender, RoutedEventArgs e)
    {
        if (CompanyOf(sender) is not { } company)
        {
            return;
        }

        try
        {
            // The new value is the inverse of the in-memory flag. Reload then reads the stored
            // state back and re-renders the list or the open sheet. On failure the list is left as
            // it was and the error goes to the message bar.
            _companies.SetFavorite(company.Id, !company.IsFavorite);
            Reload(company.Id);
        }
        catch (Exception ex)
        {
            ShowMessage("Modification impossible : " + ex.Message);
        }
    }

    private void OnFavoritesChanged(object sender, RoutedEventArgs e)
    {
        // PeopleList and CountText are used as a sign that the XAML has finished loading, since
        // ApplyFilter touches both.
        if (PeopleList != null && CountText != null) // le basculement se produit pendant InitializeComponent
        {
            ApplyFilter(null);
        }
    }

    // ---- Fiche détaillée ----------------------------------------------------

    private bool DetailShown => DetailScroll.Visibility == Visibility.Visible;

    /// <summary>
    /// The header Back button and the back link built by BackLink both lead to ShowList.
    /// </summary>
    private void OnBackClick(object sender, RoutedEventArgs e) => ShowList();

    private void OnRowViewClick(object sender, RoutedEventArgs e)
    {
        if (ContactOf(sender) is { } contact)
        {
            ShowContactDetail(contact);
        }
    }

    private void OnCompanyViewClick(object sender, RoutedEventArgs e)
    {
        if (CompanyOf(sender) is { } company)
        {
            ShowCompanyDetail(company);
        }
    }

    private void ShowList()
    {
        // Clearing both ids stops a later Reload from reopening the sheet through RefreshDetail.
        _detailContactId = null;
        _detailCompanyId = null;
        DetailScroll.Visibility = Visibility.Collapsed;
        ListScroll.Visibility = Visibility.Visible;
        TabsRow.Visibility = Visibility.Visible;
        FooterRow.Visibility = Visibility.Visible;
        NewButton.Visibility = Visibility.Visible;
        BackButton.Visibility = Visibility.Collapsed;
        // Rendering from _all here shows the list as last loaded; callers that changed data also
        // call Reload afterwards.
        ApplyFilter(null); // reflète modifications et suppressions
    }

    /// <summary>
    /// Rebuilds the open sheet from freshly loaded data by looking the record up again by Id. If
    /// the record no longer exists, or no id is set while the sheet is visible, it falls back to
    /// the list.
    /// </summary>
    private void RefreshDetail()
    {
        if (_detailContactId is { } contactId)
        {
            // Looks the contact up in the new _all; the old Contact object from before Reload is
            // not reused.
            var contact = _all.FirstOrDefault(c => c.Id == contactId);
            if (contact != null)
            {
                ShowContactDetail(contact);
                return;
            }
        }
        else if (_detailCompanyId is { } companyId)
        {
            var company = _companyList.FirstOrDefault(c => c.Id == companyId);
            if (company != null)
            {
                ShowCompanyDetail(company);
                return;
            }
        }

        // Reached when the record was deleted or is missing from the reloaded data.
        if (DetailShown)
        {
            ShowList();
        }
    }

    /// <summary>
    /// Switches the chrome to detail mode and empties DetailPanel. Every Show*Detail calls it
    /// before adding children, so sheets are always built from scratch and never appended to a
    /// previous one.
    /// </summary>
    private void EnterDetail()
    {
        TabsRow.Visibility = Visibility.Collapsed;
        FooterRow.Visibility = Visibility.Collapsed;
        NewButton.Visibility = Visibility.Collapsed;
        BackButton.Visibility = Visibility.Visible;
        ListScroll.Visibility = Visibility.Collapsed;
        DetailScroll.Visibility = Visibility.Visible;
        // A newly opened sheet starts at the top even if the previous one was scrolled down.
        DetailScroll.ScrollToTop();
        DetailPanel.Children.Clear();
    }

    private void ShowContactDetail(Contact contact)
    {
        // The contact Id is recorded first so that a Reload triggered from this sheet rebuilds it
        // through RefreshDetail.
        _detailContactId = contact.Id;
        _detailCompanyId = null;
        // Forces the people tab, so Back and the next ApplyFilter show people.
        _companiesMode = false;
        EnterDetail();

        // En-tête : gros avatar, nom, fonction, badges, bouton d'appel et Modifier
        var header = new DockPanel { Margin = new Thickness(0, 4, 0, 18) };
        // DockPanel places children in the order they are added. Edit is added first and takes the
        // far right, Call sits to its left, the avatar takes the left edge, and the last child,
        // headerText, fills what remains.
        var edit = new Button
        {
            Style = (Style)FindResource("BtnIconPrimary"),
            Tag = FindResource("Icon.Pencil"), Content = "Modifier",
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = "Modifier la fiche de ce contact",
        };
        AutomationProperties.SetHelpText(edit, "Modifier la fiche");
        // The handler captures this Contact object; after a save the editor's result triggers
        // Reload, which rebuilds the sheet from new data.
        edit.Click += (_, _) => OpenEditor(contact, null);
        DockPanel.SetDock(edit, Dock.Right);
        header.Children.Add(edit);
        var call = new Button
        {
            Style = (Style)FindResource("BtnIcon"),
            Tag = FindResource("Icon.Phone"), Content = "Appeler",
            Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top,
            ToolTip = "Appeler le numéro principal",
        };
        call.Click += (_, _) => CallRequested?.Invoke(contact.Number);
        DockPanel.SetDock(call, Dock.Right);
        header.Children.Add(call);
        // With no Dock set, the avatar takes DockPanel's default left position. 72 is the size
        // passed to Avatar, which scales the initials and corners from it.
        header.Children.Add(Avatar(contact.Avatar, contact.Initials, 72));

        var headerText = new StackPanel
        {
            Margin = new Thickness(18, 0, 18, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var nameLine = new StackPanel { Orientation = Orientation.Horizontal };
        nameLine.Children.Add(new TextBlock
        {
            FontFamily = (FontFamily)FindResource("TitleFont"), FontSize = 24, FontWeight = FontWeights.Bold,
            Foreground = (Brush)FindResource("InkBrush"), Text = contact.Name,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        if (contact.HasRelation)
        {
            // HasRelation is treated as the guarantee that RelationType is non-null.
            nameLine.Children.Add(Badge(contact.RelationType!, contact.RelationBrush));
        }

        if (contact.IsFavorite)
        {
            nameLine.Children.Add(new IconView
            {
                Width = 18, Height = 18, Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("AmberBrush"), Fill = (Brush)FindResource("AmberBrush"),
                Data = (Geometry)FindResource("Icon.Star"), ToolTip = "Favori",
            });
        }

        if (contact.HasSourceBadge)
        {
            // SourceLabel names the account an external contact was read from; the same label
            // appears in the note at the bottom of the sheet.
            nameLine.Children.Add(Badge(contact.SourceLabel, (Brush)FindResource("AccentBrush")));
        }

        headerText.Children.Add(nameLine);
        if (contact.HasRole)
        {
            headerText.Children.Add(new TextBlock
            {
                Margin = new Thickness(0, 4, 0, 0), FontSize = 15,
                Foreground = (Brush)FindResource("InkBrush"), Text = contact.RoleText,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        if (contact.HasDates)
        {
            headerText.Children.Add(new TextBlock
            {
                Margin = new Thickness(0, 4, 0, 0), FontSize = 12.5,
                Foreground = (Brush)FindResource("SubtleBrush"), Text = contact.DatesText,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        header.Children.Add(headerText);
        DetailPanel.Children.Add(header);

        // Coordonnées
        var numberRows = new List<UIElement>();
        foreach (var number in contact.Numbers)
        {
            // The raw number is copied into a local for the call closure. The copy button uses the
            // formatted NumberText instead, so the clipboard gets what is displayed.
            var value = number.Number;
            numberRows.Add(Line(number.LabelText, number.NumberText,
                Action("Icon.Phone", "Appeler ce numéro", () => CallRequested?.Invoke(value)),
                Action("Icon.Copy", "Copier le numéro", () => Clipboard.SetText(number.NumberText))));
        }

        // Passing an empty text means the section is always shown, with a placeholder when there
        // are no rows.
        AddSection("NUMÉROS", numberRows, "Aucun numéro.");

        var emailRows = new List<UIElement>();
        foreach (var mail in contact.Emails)
        {
            var value = mail.Email;
            emailRows.Add(Line(mail.LabelText, value,
                Action("Icon.Mail", "Écrire un e-mail", () => OpenUrl("mailto:" + value)),
                Action("Icon.Copy", "Copier l'adresse", () => Clipboard.SetText(value))));
        }

        AddSection("E-MAILS", emailRows, "Aucune adresse e-mail.");

        // Lien vers la fiche entreprise quand elle existe
        var companyRows = new List<UIElement>();
        // Each attached company becomes a link to its own sheet. target pins the loop variable for
        // the click handler.
        foreach (var company in contact.CompanyRefs)
        {
            var target = company;
            var link = new Button
            {
                Style = (Style)FindResource("LinkBtn"), Content = company.Name,
                HorizontalAlignment = HorizontalAlignment.Left,
                ToolTip = "Voir la fiche de l'entreprise",
            };
            link.Click += (_, _) => ShowCompanyDetail(target);
            var entry = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            entry.Children.Add(Avatar(company.Logo, company.Initials, 32, rounded: true));
            var entryText = new StackPanel
            {
                Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            entryText.Children.Add(link);
            if (company.HasDetails)
            {
                entryText.Children.Add(new TextBlock
                {
                    FontSize = 12.5, Foreground = (Brush)FindResource("MutedBrush"),
                    Text = company.DetailsText, TextTrimming = TextTrimming.CharacterEllipsis,
                });
            }

            entry.Children.Add(entryText);
            companyRows.Add(entry);
        }

        // Falls back to the free-text company name when no company record is attached. It is shown
        // as a plain line with no link.
        if (companyRows.Count == 0 && !string.IsNullOrWhiteSpace(contact.Company))
        {
            companyRows.Add(Line("Entreprise", contact.Company!));
        }

        AddSection("ENTREPRISES", companyRows, "Aucune entreprise rattachée.");

        var addressRows = new List<UIElement>();
        foreach (var address in contact.Addresses)
        {
            // The one-line address is escaped with Uri.EscapeDataString into an OpenStreetMap
            // search query, so "1 rue X" becomes "1%20rue%20X".
            var query = address.OneLine;
            addressRows.Add(Line(address.LabelText, address.OneLine,
                Action("Icon.Globe", "Voir sur la carte (OpenStreetMap)",
                    () => OpenUrl("https://www.openstreetmap.org/search?query=" + Uri.EscapeDataString(query)))));
        }

        AddSection("ADRESSES", addressRows, "Aucune adresse.");

        var linkRows = new List<UIElement>();
        foreach (var web in contact.Links)
        {
            var href = web.Href;
            linkRows.Add(Line(web.LabelText, web.Url,
                Action("Icon.ExternalLink", "Ouvrir dans le navigateur", () => OpenUrl(href))));
        }

        AddSection("LIENS", linkRows, "Aucun lien (site web, LinkedIn, Instagram…).");

        var infoRows = new List<UIElement>();
        if (!string.IsNullOrWhiteSpace(contact.Language))
        {
            infoRows.Add(Line("Langue préférée", contact.Language!));
        }

        // Consent is always listed, so the INFORMATIONS section always has at least one row
        // despite its null empty text.
        infoRows.Add(Line("Consentement RGPD", contact.ConsentText));
        if (_timeTracking)
        {
            // Time-tracking rows appear only when the option is on and at least one of the case
            // name and the rate is set; the missing one is shown as a dash.
            if (!string.IsNullOrWhiteSpace(contact.CaseName) || contact.HourlyRate != null)
            {
                infoRows.Add(Line("Dossier par défaut", contact.CaseName ?? "—"));
                // The "0.##" format with French culture gives a comma and at most two decimals:
                // 45.5 becomes "45,5 € HT / h" and 60 becomes "60 € HT / h".
                infoRows.Add(Line("Taux horaire", contact.HourlyRate is { } rate
                    ? rate.ToString("0.##", CultureInfo.GetCultureInfo("fr-FR")) + " € HT / h" : "—"));
            }
        }

        AddSection("INFORMATIONS", infoRows, null);
        // The annotation section has no placeholder and is built only when there is text.
        if (!string.IsNullOrWhiteSpace(contact.Annotation))
        {
            AddSection("ANNOTATION", new List<UIElement>
            {
                new TextBlock
                {
                    FontSize = 14.5, LineHeight = 22, TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)FindResource("InkBrush"), Text = contact.Annotation,
                },
            }, null);
        }

        // External contacts get no delete button, only a note saying they are deleted from their
        // source account.
        if (!contact.IsExternal)
        {
            DetailPanel.Children.Add(DeleteButton("Supprimer le contact", () => DeleteContact(contact)));
        }
        else
        {
            DetailPanel.Children.Add(new TextBlock
            {
                Margin = new Thickness(0, 18, 0, 8), FontSize = 13,
                Foreground = (Brush)FindResource("MutedBrush"), TextWrapping = TextWrapping.Wrap,
                Text = "Fiche lue dans votre compte " + contact.SourceLabel
                       + " : elle se supprime depuis ce compte.",
            });
        }
    }

    private void ShowCompanyDetail(Company company)
    {
        // The same bookkeeping as the contact sheet, mirrored for companies: the company Id is
        // recorded and the companies tab is forced.
        _detailCompanyId = company.Id;
        _detailContactId = null;
        _companiesMode = true;
        EnterDetail();

        // En-tête : logo, nom, résumé, appel et modifier
        var header = new DockPanel { Margin = new Thickness(0, 4, 0, 18) };
        var edit = new Button
        {
            Style = (Style)FindResource("BtnIconPrimary"),
            Tag = FindResource("Icon.Pencil"), Content = "Modifier",
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = "Modifier la fiche entreprise",
        };
        AutomationProperties.SetHelpText(edit, "Modifier la fiche");
        // OpenCompany reloads on success, and Reload rebuilds this sheet through RefreshDetail.
        edit.Click += (_, _) => OpenCompany(company);
        DockPanel.SetDock(edit, Dock.Right);
        header.Children.Add(edit);
        // The header call button exists only when the company has a main phone.
        if (!string.IsNullOrWhiteSpace(company.Phone))
        {
            var call = new Button
            {
                Style = (Style)FindResource("BtnIcon"),
                Tag = FindResource("Icon.Phone"), Content = "Appeler",
                Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top,
                ToolTip = "Appeler le standard",
            };
            call.Click += (_, _) => CallRequested?.Invoke(company.Phone!);
            DockPanel.SetDock(call, Dock.Right);
            header.Children.Add(call);
        }

        // Companies use the rounded-square avatar so that logos are framed rather than cropped to
        // a circle.
        header.Children.Add(Avatar(company.Logo, company.Initials, 72, rounded: true));
        var headerText = new StackPanel
        {
            Margin = new Thickness(18, 0, 18, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        headerText.Children.Add(new TextBlock
        {
            FontFamily = (FontFamily)FindResource("TitleFont"), FontSize = 24, FontWeight = FontWeights.Bold,
            Foreground = (Brush)FindResource("InkBrush"), Text = company.Name,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        headerText.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 4, 0, 0), FontSize = 15,
            Foreground = (Brush)FindResource("MutedBrush"), Text = company.ContactCountText,
        });
        if (company.HasDates)
        {
            headerText.Children.Add(new TextBlock
            {
                Margin = new Thickness(0, 4, 0, 0), FontSize = 12.5,
                Foreground = (Brush)FindResource("SubtleBrush"), Text = company.DatesText,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        header.Children.Add(headerText);
        DetailPanel.Children.Add(header);

        // Identité légale
        var identity = new List<UIElement>();
        // Each identity line is optional; when all three are blank, the placeholder points the
        // user to the Modifier button.
        if (!string.IsNullOrWhiteSpace(company.Siret))
        {
            identity.Add(Line("SIRET", company.Siret!,
                Action("Icon.Copy", "Copier le SIRET", () => Clipboard.SetText(company.Siret!))));
        }

        if (!string.IsNullOrWhiteSpace(company.Vat))
        {
            identity.Add(Line("TVA intracommunautaire", company.Vat!,
                Action("Icon.Copy", "Copier le numéro de TVA", () => Clipboard.SetText(company.Vat!))));
        }

        if (company.HasEmail)
        {
            identity.Add(Line("E-mail", company.Email!,
                Action("Icon.Mail", "Écrire un e-mail", () => OpenUrl(company.MailTo)),
                Action("Icon.Copy", "Copier l'adresse", () => Clipboard.SetText(company.Email!))));
        }

        AddSection("IDENTITÉ", identity, "SIRET, TVA intracommunautaire et e-mail non renseignés (bouton Modifier).");

        var numberRows = new List<UIElement>();
        foreach (var number in company.Numbers)
        {
            var value = number.Number;
            numberRows.Add(Line(number.LabelText, number.NumberText,
                Action("Icon.Phone", "Appeler ce numéro", () => CallRequested?.Invoke(value)),
                Action("Icon.Copy", "Copier le numéro", () => Clipboard.SetText(number.NumberText))));
        }

        AddSection("NUMÉROS", numberRows, "Aucun numéro (standard, service client…) : ajoutez-les avec Modifier.");

        var linkRows = new List<UIElement>();
        foreach (var web in company.Links)
        {
            var href = web.Href;
            linkRows.Add(Line(web.LabelText, web.Url,
                Action("Icon.ExternalLink", "Ouvrir dans le navigateur", () => OpenUrl(href))));
        }

        AddSection("LIENS", linkRows, "Aucun lien (site web, LinkedIn, Instagram…).");

        var addressRows = new List<UIElement>();
        foreach (var address in company.Addresses)
        {
            var query = address.OneLine;
            addressRows.Add(Line(address.LabelText, address.OneLine,
                Action("Icon.Globe", "Voir sur la carte (OpenStreetMap)",
                    () => OpenUrl("https://www.openstreetmap.org/search?query=" + Uri.EscapeDataString(query)))));
        }

        AddSection("ADRESSES", addressRows, "Aucune adresse.");

        var people = new List<UIElement>();
        // PeopleOf lists people linked either as their primary company or through an additional
        // attachment.
        foreach (var contact in PeopleOf(company))
        {
            var target = contact;
            var entry = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            // The call button is docked right and added before the avatar and text, so it stays at
            // the far right of the entry.
            var call = Action("Icon.Phone", "Appeler ce contact", () => CallRequested?.Invoke(target.Number));
            DockPanel.SetDock(call, Dock.Right);
            entry.Children.Add(call);
            entry.Children.Add(Avatar(contact.Avatar, contact.Initials, 32));
            var text = new StackPanel
            {
                Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            var link = new Button
            {
                Style = (Style)FindResource("LinkBtn"), Content = contact.Name,
                HorizontalAlignment = HorizontalAlignment.Left,
                ToolTip = "Voir la fiche du contact",
            };
            link.Click += (_, _) => ShowContactDetail(target);
            text.Children.Add(link);
            // Joins the non-blank values among job title, formatted number and email with " · "; a
            // contact with no job title shows only number and email. When all three are blank, no
            // second line is added.
            var detail = string.Join(" · ",
                new[] { contact.JobTitle, contact.NumberText, contact.Email }
                    .Where(v => !string.IsNullOrWhiteSpace(v)));
            if (detail.Length > 0)
            {
                text.Children.Add(new TextBlock
                {
                    FontSize = 12.5, Foreground = (Brush)FindResource("MutedBrush"),
                    Text = detail, TextTrimming = TextTrimming.CharacterEllipsis,
                });
            }

            entry.Children.Add(text);
            people.Add(entry);
        }

        AddSection(
            "PERSONNES RATTACHÉES", people,
            "Aucune personne rattachée : indiquez cette entreprise dans la fiche d'une personne.");
        if (!string.IsNullOrWhiteSpace(company.Annotation))
        {
            AddSection("ANNOTATION", new List<UIElement>
            {
                new TextBlock
                {
                    FontSize = 14.5, LineHeight = 22, TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)FindResource("InkBrush"), Text = company.Annotation,
                },
            }, null);
        }

        // Every company sheet ends with a delete button; confirmation happens inside
        // DeleteCompany.
        DetailPanel.Children.Add(DeleteButton("Supprimer l'entreprise", () => DeleteCompany(company)));
    }

    private Button BackLink()
    {
        // Le libellé nomme déjà le bouton : l'icône de direction reste décorative
        var back = new Button
        {
            Style = (Style)FindResource("LinkBtn"), HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = "Revenir à la liste",
        };
        // The help text gives assistive tools a name for the button alongside its chevron and
        // label.
        AutomationProperties.SetHelpText(back, "Retour à la liste");
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new IconView
        {
            Width = 16, Height = 16, Foreground = (Brush)FindResource("AccentBrush"),
            Data = (Geometry)FindResource("Icon.ChevronLeft"),
        });
        content.Children.Add(new TextBlock { Margin = new Thickness(6, 0, 0, 0), Text = "Retour à la liste" });
        back.Content = content;
        back.Click += (_, _) => ShowList();
        return back;
    }

    /// <summary>
    /// Stacks layers in a Grid: a soft background shape first, then either the image or the
    /// initials on top. With rounded, the shape is a square with corners at 28% of the size (about
    /// 20 for 72); otherwise it is an ellipse.
    /// </summary>
    private FrameworkElement Avatar(ImageSource? image, string? initials, double size, bool rounded = false)
    {
        var grid = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        if (rounded)
        {
            grid.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(size * 0.28),
                Background = (Brush)FindResource("AccentSoftBrush"),
            });
        }
        else
        {
            grid.Children.Add(new Ellipse { Fill = (Brush)FindResource("AccentSoftBrush") });
        }

        if (image != null)
        {
            if (rounded)
            {
                // Logos sit in a bordered tile with an 8% margin and Uniform stretch, so the whole
                // logo is visible (margin about 5.8 at size 72).
                var tile = new Border
                {
                    CornerRadius = new CornerRadius(size * 0.28),
                    Background = (Brush)FindResource("CardBrush"),
                    BorderBrush = (Brush)FindResource("LineBrush"), BorderThickness = new Thickness(1),
                    Child = new Image { Source = image, Stretch = Stretch.Uniform, Margin = new Thickness(size * 0.08) },
                };
                RenderOptions.SetBitmapScalingMode(tile, BitmapScalingMode.HighQuality);
                grid.Children.Add(tile);
            }
            else
            {
                // Photos fill the circle with UniformToFill, which crops the overflow rather than
                // leaving gaps.
                var photo = new Ellipse { Fill = new ImageBrush(image) { Stretch = Stretch.UniformToFill } };
                RenderOptions.SetBitmapScalingMode(photo, BitmapScalingMode.HighQuality);
                grid.Children.Add(photo);
            }
        }
        else
        {
            // Without an image the initials are centered, at 33% of the size (about 23.8 at size
            // 72).
            grid.Children.Add(new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                FontSize = size * 0.33, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("AccentBrush"), Text = initials,
            });
        }

        return grid;
    }

    /// <summary>
    /// A pill with white text on the given brush. It is used for the relation type and the source
    /// account.
    /// </summary>
    private static Border Badge(string text, Brush brush) => new()
    {
        Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2),
        CornerRadius = new CornerRadius(9), VerticalAlignment = VerticalAlignment.Center,
        Background = brush, Opacity = 0.9,
        Child = new TextBlock { FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Text = text },
    };

    /// <summary>
    /// Builds a 34 by 34 icon-only button whose tooltip is its only text. The icon key must exist
    /// as a Geometry resource or FindResource throws.
    /// </summary>
    private Button Action(string icon, string tooltip, Action click)
    {
        var button = new Button
        {
            Style = (Style)FindResource("IconBtn"),
            Width = 34, Height = 34, Margin = new Thickness(6, 0, 0, 0), ToolTip = tooltip,
            Content = new IconView
            {
                Width = 16, Height = 16, Foreground = (Brush)FindResource("AccentBrush"),
                Data = (Geometry)FindResource(icon),
            },
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Libellé à gauche, valeur à droite, actions au bout de la ligne.</summary>
    private DockPanel Line(string label, string value, params Button[] actions)
    {
        // A minimum height of 34 keeps lines without actions as tall as lines with action buttons.
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6), MinHeight = 34 };
        // Each action docked Right takes the rightmost free slot, so the list is added in reverse
        // to keep the given order. For the actions (Call, Copy), Copy goes in first at the far
        // right and Call lands to its left.
        foreach (var action in actions.Reverse())
        {
            DockPanel.SetDock(action, Dock.Right);
            row.Children.Add(action);
        }

        // The fixed 170-wide label column aligns values across lines; long labels are trimmed with
        // an ellipsis.
        row.Children.Add(new TextBlock
        {
            Width = 170, VerticalAlignment = VerticalAlignment.Center, FontSize = 13,
            Foreground = (Brush)FindResource("MutedBrush"), Text = label,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // The value is the last child, so it fills the space between the label and the actions and
        // wraps there.
        row.Children.Add(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center, FontSize = 14.5,
            Foreground = (Brush)FindResource("InkBrush"), Text = value, TextWrapping = TextWrapping.Wrap,
        });
        return row;
    }

    private void AddSection(string title, List<UIElement> rows, string? emptyText)
    {
        // A null emptyText marks the section as optional: with no rows it is omitted entirely,
        // title included.
        if (rows.Count == 0 && emptyText == null)
        {
            return; // section facultative et vide : rien à montrer
        }

        DetailPanel.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 10, 0, 8), Style = (Style)FindResource("SectionTitle"), Text = title,
        });
        var card = new Border
        {
            Style = (Style)FindResource("Card"), Padding = new Thickness(16, 12, 12, 8),
        };
        var stack = new StackPanel();
        // With rows empty and emptyText set, the card shows only the muted placeholder.
        if (rows.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Margin = new Thickness(0, 0, 0, 4), FontSize = 13.5,
                Foreground = (Brush)FindResource("MutedBrush"), Text = emptyText,
            });
        }

        foreach (var row in rows)
        {
            stack.Children.Add(row);
        }

        card.Child = stack;
        DetailPanel.Children.Add(card);
    }

    private Button DeleteButton(string label, Action click)
    {
        // Le bouton porte une icône de corbeille : on le nomme (l'icône reste décorative)
        var button = new Button
        {
            Style = (Style)FindResource("BtnIconRed"),
            Tag = FindResource("Icon.Trash"), Content = label,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 22, 0, 8),
            ToolTip = label + ", après confirmation",
        };
        // Confirmation is left to the supplied action; this button only runs it.
        AutomationProperties.SetHelpText(button, label);
        button.Click += (_, _) => click();
        return button;
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the shell open web links and mailto addresses with the user's
            // default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }

    private void DeleteCompany(Company company)
    {
        // The note about attached people depends on ContactCount: 0 adds nothing, 1 uses the
        // singular, and 3 gives "Les 3 contacts rattachés gardent…".
        var freed = company.ContactCount == 0
            ? ""
            : "\n\n" + (company.ContactCount == 1
                ? "Le contact rattaché garde"
                : $"Les {company.ContactCount} contacts rattachés gardent")
              + " le nom de l'entreprise en texte, sans fiche.";
        // Nothing is deleted unless the user confirms.
        if (!MessageWindow.Confirm(OwnerWindow, "Supprimer l'entreprise",
                $"La fiche « {company.Name} » sera supprimée, avec ses numéros, adresses, liens et son logo."
                + freed, "Supprimer", "Annuler", danger: true))
        {
            return;
        }

        try
        {
            // The record is deleted before its logo file, so an exception from the repository
            // leaves the image in place.
            _companies.Delete(company.Id);
            ContactImages.Delete(company.LogoPath);
            // ShowList clears the detail ids first, so the Reload that follows renders the list
            // instead of trying to reopen the deleted sheet.
            ShowList();
            Reload(null);
        }
        catch (Exception e)
        {
            ShowMessage("Suppression impossible : " + e.Message);
        }
    }

    /// <summary>
    /// Falls back to the application's main window when the control is not yet hosted in a window.
    /// </summary>
    private Window? OwnerWindow => Window.GetWindow(this) ?? Application.Current.MainWindow;

    /// <summary>Demande d'appel : montée vers la fenêtre principale.</summary>
    public event Action<string>? CallRequested;

    /// <summary>Demande d'ajout à la liste noire : montée vers la fenêtre principale.</summary>
    public event Action<string, string?>? BlockRequested;

    /// <summary>Crée un contact depuis un numéro précis (boutons du journal) :
    /// ouvre la fiche existante qui le possède si besoin.</summary>
    public void StartNew(string? number, string? name = null)
    {
        // With a number given, the first contact for which HasNumber returns true is picked. That
        // contact is opened for editing on the people tab instead of creating a new one.
        Contact? existing = number == null
            ? null : _all.FirstOrDefault(c => c.HasNumber(number));
        if (existing != null)
        {
            SetMode(false);
            OpenEditor(existing, null);
            return;
        }

        // A null number, as sent by the New button, always opens a blank editor.
        OpenEditor(null, prefill: number, prefillName: name);
    }

    /// <summary>Ouvre la fiche d'une entreprise déjà connue pour ce numéro, sinon
    /// le formulaire prérempli avec ce numéro et ce nom.</summary>
    public void StartNewCompany(string number, string name)
    {
        // Switches to the companies tab first, so the list behind the editor matches what is being
        // created.
        SetMode(true);
        var existing = _companyList.FirstOrDefault(c => c.HasNumber(number));
        if (existing != null)
        {
            OpenCompany(existing);
            return;
        }

        // The prefilled company is not saved here; it exists only in the editor until the user
        // saves it. A null name becomes an empty string.
        var prefilled = new Company { Name = name?.Trim() ?? "" };
        prefilled.Numbers.Add(new ContactNumber { Label = "standard", Number = number });
        OpenCompany(prefilled);
    }

    private void OpenEditor(Contact? contact, string? prefill, string? prefillName = null)
    {
        // Modal editor owned by the hosting window. It receives all three repositories and the
        // time-tracking option.
        var editor = new ContactEditorWindow(
            _repository, _companies, _relationTypes, contact, prefill, _timeTracking)
        {
            Owner = OwnerWindow,
        };
        // The preset name applies only to new contacts; an existing contact keeps its own name.
        if (contact == null && !string.IsNullOrWhiteSpace(prefillName))
        {
            editor.PresetName(prefillName);
        }

        if (editor.ShowDialog() == true)
        {
            HideMessage();
            // After a delete there is nothing to select, so null is passed; otherwise the saved Id
            // is passed on.
            Reload(editor.Deleted ? null : editor.SavedId);
        }
    }

    /// <summary>
    /// Central refresh that runs after every change. It loads the data, publishes it to
    /// ContactDirectory, re-renders whichever view is showing and starts the logo synchronisation.
    /// </summary>
    private void Reload(long? selectId)
    {
        try
        {
            // Les types de relation d'abord : les contacts y renvoient
            ContactDirectory.LoadRelationTypes(_relationTypes.GetAll());
            _all = _repository.GetAll();
            _companyList = _companies.GetAll();
        }
        catch (Exception e)
        {
            // On a read failure both lists are reset to empty and the error is shown, so the view
            // renders empty rather than stale.
            _all = new List<Contact>();
            _companyList = new List<Company>();
            ShowMessage("Lecture des contacts impossible : " + e.Message);
        }

        // Runs even after a failure, so the directory always matches the lists this view holds.
        ContactDirectory.LoadCompanies(_companyList);
        ContactDirectory.Load(_all);
        if (DetailShown)
        {
            // When a sheet is open it is rebuilt rather than the list, so edits show up
            // immediately in the sheet.
            RefreshDetail();
        }
        else
        {
            ApplyFilter(selectId);
        }

        // Synchronisation des logos ; la liste est rechargée quand elle se termine
        CompanyLogoSync.Run(_companies, _all, () =>
            Dispatcher.BeginInvoke(() => Reload(null)));
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire while the XAML is still loading, before the lists exist.
        if (PeopleList != null)
        {
            // Typing while a sheet is open returns to the list, and ShowList applies the new
            // search itself.
            if (DetailShown)
            {
                ShowList();
            }
            else
            {
                ApplyFilter(null);
            }
        }
    }

    /// <summary>
    /// Accepts both a bare Company, from child rows and sheets, and a CompanyRow, from list
    /// headers; any other DataContext yields null.
    /// </summary>
    private static Company? CompanyOf(object sender) => (sender as FrameworkElement)?.DataContext switch
    {
        Company c => c,
        CompanyRow r => r.Company,
        _ => null,
    };

    private void OpenCompany(Company company)
    {
        // Used both for saved companies and for new unsaved ones, from the New button or
        // StartNewCompany.
        var editor = new CompanyEditorWindow(_companies, company) { Owner = OwnerWindow };
        if (editor.ShowDialog() == true)
        {
            HideMessage();
            Reload(editor.Deleted ? null : editor.SavedId);
        }
    }

    private void OnCompanyEditClick(object sender, RoutedEventArgs e)
    {
        if (CompanyOf(sender) is { } company)
        {
            OpenCompany(company);
        }
    }

    /// <summary>
    /// The list-row version of DeleteCompany. The row is already on the list, so it reloads without
    /// calling ShowList.
    /// </summary>
    private void OnCompanyDeleteClick(object sender, RoutedEventArgs e)
    {
        if (CompanyOf(sender) is not { } company)
        {
            return;
        }

        var freed = company.ContactCount == 0
            ? ""
            : "\n\n" + (company.ContactCount == 1
                ? "Le contact rattaché garde"
                : $"Les {company.ContactCount} contacts rattachés gardent")
              + " le nom de l'entreprise en texte, sans fiche.";
        if (!MessageWindow.Confirm(OwnerWindow, "Supprimer l'entreprise",
                $"La fiche « {company.Name} » sera supprimée." + freed,
                "Supprimer", "Annuler", danger: true))
        {
            return;
        }

        try
        {
            // The record is deleted before the logo file, as in DeleteCompany.
            _companies.Delete(company.Id);
            ContactImages.Delete(company.LogoPath);
            Reload(null);
        }
        catch (Exception ex)
        {
            ShowMessage("Suppression impossible : " + ex.Message);
        }
    }

    private void OnCompanyContactsClick(object sender, RoutedEventArgs e)
    {
        if (CompanyOf(sender) is { } company)
        {
            // Voir les contacts d'une entreprise : bascule sur l'onglet Personnes et
            // filtre la recherche sur le nom
            SetMode(false);
            // Raised before SetSearch, so the host learns of the filter before the list is
            // refiltered.
            CompanyFilterRequested?.Invoke(company.Name);
            // Changing the search text fires OnSearchChanged, which re-renders the people list
            // filtered by the company name.
            SetSearch(company.Name);
        }
    }

    /// <summary>Entreprise filtrée depuis le carnet : montée vers la fenêtre principale.</summary>
    public event Action<string>? CompanyFilterRequested;

    /// <summary>Recharge la liste depuis la base.</summary>
    public void ReloadAll() => Reload(null);

    /// <summary>Remplace le texte de la recherche du carnet.</summary>
    public void SetSearch(string text)
    {
        // Skips the assignment when the text is already equal, so no redundant TextChanged
        // refilter runs.
        if (SearchBox.Text != text)
        {
            SearchBox.Text = text;
        }
    }

    /// <summary>
    /// Same unwrapping as CompanyOf, for a Contact or a PersonRow.
    /// </summary>
    private static Contact? ContactOf(object sender) => (sender as FrameworkElement)?.DataContext switch
    {
        Contact c => c,
        PersonRow r => r.Contact,
        _ => null,
    };

    /// <summary>Menu « ⋯ » d'une ligne : ouvre le menu contextuel collé sous le bouton.</summary>
    private void OnRowMenuClick(object sender, RoutedEventArgs e)
    {
        // Only a Button with a non-null ContextMenu qualifies. The menu is anchored below that
        // button each time before it is opened.
        if (sender is Button { ContextMenu: { } menu } button)
        {
            menu.PlacementTarget = button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    private void OnRowCallClick(object sender, RoutedEventArgs e)
    {
        if (ContactOf(sender) is { } contact)
        {
            CallRequested?.Invoke(contact.Number);
        }
    }

    private void OnRowEditClick(object sender, RoutedEventArgs e)
    {
        if (ContactOf(sender) is { } contact)
        {
            OpenEditor(contact, null);
        }
    }

    private void OnRowBlockClick(object sender, RoutedEventArgs e)
    {
        if (ContactOf(sender) is { } contact)
        {
            // The host receives the main number and the display name.
            BlockRequested?.Invoke(contact.Number, contact.Name);
        }
    }

    private void OnRowFavoriteClick(object sender, RoutedEventArgs e)
    {
        if (ContactOf(sender) is not { } contact)
        {
            return;
        }

        try
        {
            // Toggles against the in-memory flag, then reloads to show the stored value.
            _repository.SetFavorite(contact.Id, !contact.IsFavorite);
            Reload(contact.Id);
        }
        catch (Exception ex)
        {
            ShowMessage("Modification impossible : " + ex.Message);
        }
    }

    private void OnRowDeleteClick(object sender, RoutedEventArgs e)
    {
        if (ContactOf(sender) is { } contact)
        {
            DeleteContact(contact);
        }
    }

    private void OnNewClick(object sender, RoutedEventArgs e)
    {
        if (_companiesMode)
        {
            // A fresh Company opens an empty company editor; on the people tab StartNew(null)
            // opens an empty contact editor.
            OpenCompany(new Company());
        }
        else
        {
            StartNew(null);
        }
    }

    private void DeleteContact(Contact contact)
    {
        // The confirmation lists everything removed with the contact and states that companies are
        // kept.
        if (!MessageWindow.Confirm(OwnerWindow, "Supprimer le contact",
                $"Le contact « {contact.Name} » sera supprimé du carnet, avec ses numéros,"
                + " e-mails, adresses, liens, sa photo et ses rattachements aux entreprises (les entreprises restent).",
                "Supprimer", "Annuler", danger: true))
        {
            return;
        }

        try
        {
            // The contact record is deleted before its photo file.
            _repository.Delete(contact.Id);
            ContactImages.Delete(contact.PhotoPath);
            // As with companies, ShowList before Reload keeps the deleted sheet from being
            // reopened.
            ShowList();
            Reload(null);
        }
        catch (Exception e)
        {
            ShowMessage("Suppression impossible : " + e.Message);
        }
    }

    // ---- Export / import CSV ------------------------------------------------

    private void OnExportClick(object sender, RoutedEventArgs e)
    {
        // With no contacts, the status line says so and no file dialog is shown.
        if (_all.Count == 0)
        {
            CountText.Text = "Aucun contact à exporter.";
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Exporter les contacts", Filter = "Fichier CSV (*.csv)|*.csv",
            FileName = "AlloDesk-contacts-" + DateTime.Now.ToString("yyyy-MM-dd") + ".csv",
            AddExtension = true, DefaultExt = ".csv",
        };
        if (dialog.ShowDialog(OwnerWindow) != true)
        {
            return;
        }

        try
        {
            // Exports the full contact list, not the filtered rows.
            File.WriteAllText(dialog.FileName, ContactCsv.Export(_all), new UTF8Encoding(true)); // Excel + BOM
            // The status reports the exported count and only the file name, not its folder.
            CountText.Text = $"{_all.Count} contact(s) exporté(s) vers {Path.GetFileName(dialog.FileName)}.";
        }
        catch (Exception ex)
        {
            ShowMessage("Export impossible : " + ex.Message);
        }
    }

    private void OnImportClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Importer des contacts",
            Filter = "Fichier CSV (*.csv;*.txt)|*.csv;*.txt|Tous les fichiers (*.*)|*.*",
        };
        if (dialog.ShowDialog(OwnerWindow) != true)
        {
            return;
        }

        try
        {
            // ContactCsv reads the file text and imports it against the current list and
            // repository. It returns counts of added, already-present and ignored lines.
            var (added, duplicates, ignored) = ContactCsv.Import(ContactCsv.ReadText(dialog.FileName), _all, _repository);
            Reload(null);
            // Zero counts are left out. For example, 4 added, 2 already present and 0 ignored
            // gives "4 contact(s) importé(s), 2 déjà présent(s)."
            CountText.Text = $"{added} contact(s) importé(s)"
                + (duplicates > 0 ? $", {duplicates} déjà présent(s)" : "")
                + (ignored > 0 ? $", {ignored} ligne(s) ignorée(s)" : "") + ".";
        }
        catch (Exception ex)
        {
            Reload(null); // des lignes ont pu être importées avant l'erreur
            ShowMessage("Import impossible : " + ex.Message);
        }
    }

    private void ShowMessage(string message)
    {
        // The message stays visible until HideMessage runs; in this file that happens only after
        // an editor closes with a successful result.
        MessageText.Text = message;
        MessageText.Visibility = Visibility.Visible;
    }

    private void HideMessage()
    {
        MessageText.Visibility = Visibility.Collapsed;
    }

    /// <summary>Ligne du tableau plat (mode Personnes) : avatar, nom, coordonnées et
    /// menu d'actions.</summary>
    public sealed class PersonRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts expanded, matching _collapsed, which only lists collapsed groups; ApplyFilter
        /// overrides it right after construction.
        /// </summary>
        private bool _isExpanded = true;

        public PersonRow(Contact contact)
        {
            Contact = contact;
            // Copies CompanyRefs at construction; the row does not follow later changes, which is
            // fine because rows are rebuilt on each ApplyFilter.
            Companies = contact.CompanyRefs.ToList();
        }

        public Contact Contact { get; }

        /// <summary>Entreprises rattachées à cette personne (pour développer la ligne).</summary>
        public List<Company> Companies { get; }

        /// <summary>
        /// Without attached companies there is nothing to expand, so ShowChildren stays false
        /// whatever IsExpanded is.
        /// </summary>
        public bool HasChildren => Companies.Count > 0;

        public bool ShowChildren => HasChildren && _isExpanded;

        /// <summary>
        /// Only 1 is singular: 0 gives "0 entreprises" and 3 gives "3 entreprises".
        /// </summary>
        public string CountText => Companies.Count == 1
            ? "1 entreprise"
            : $"{Companies.Count} entreprises";

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // Notifies only on a real change. ShowChildren and ChevronIcon are derived from
                // the flag, so bindings to them are told to refresh as well.
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowChildren)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ChevronIcon)));
                }
            }
        }

        /// <summary>
        /// Resolved from application resources on each read, so Application.Current must be
        /// available and both chevron keys must be defined.
        /// </summary>
        public Geometry ChevronIcon => (Geometry)Application.Current.FindResource(
            _isExpanded ? "Icon.ChevronUp" : "Icon.ChevronDown");

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>Ligne du tableau plat (mode Entreprises) : logo, nom, contacts et
    /// menu d'actions.</summary>
    public sealed class CompanyRow : INotifyPropertyChanged
    {
        private bool _isExpanded = true;

        /// <summary>
        /// people comes from PeopleOf, so it includes both primary and additional attachments.
        /// </summary>
        public CompanyRow(Company company, List<Contact> people)
        {
            Company = company;
            People = people;
        }

        public Company Company { get; }

        /// <summary>Personnes rattachées à cette entreprise (pour développer la ligne).</summary>
        public List<Contact> People { get; }

        public bool HasChildren => People.Count > 0;

        /// <summary>
        /// Lets the row template show a call button only when the company has a non-blank main
        /// phone.
        /// </summary>
        public bool HasPhone => !string.IsNullOrWhiteSpace(Company.Phone);

        public bool ShowChildren => HasChildren && _isExpanded;

        /// <summary>
        /// Unlike PersonRow, zero has its own wording: "Aucune personne".
        /// </summary>
        public string CountText => People.Count switch
        {
            0 => "Aucune personne",
            1 => "1 personne",
            _ => $"{People.Count} personnes",
        };

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // Same notification rule as PersonRow: only on change, plus the two derived
                // properties.
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowChildren)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ChevronIcon)));
                }
            }
        }

        public Geometry ChevronIcon => (Geometry)Application.Current.FindResource(
            _isExpanded ? "Icon.ChevronUp" : "Icon.ChevronDown");

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
