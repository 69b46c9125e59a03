/*
 * Edits or creates one address-book contact in a modal WPF dialog, turning its dynamic rows of
 * companies, numbers and e-mails into a Contact that is saved through ContactRepository. The
 * constructor fills the form from the contact being edited, or from an optional number for a new
 * one, and makes sure each row list has at least one row. Rows are built in code and tracked in
 * the _companyRows, _numbers and _emails lists, and saving reads them back in that order. The
 * first number, first company and first e-mail become the primary values. Photo files imported
 * during the session are tracked by _photoPath, _photoChanged and _saved, so that files that end
 * up unused are deleted on replace, remove, save or close. For a contact read from an external
 * account, changing one of the primary values clears its Source and ExternalId after confirmation.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Microsoft.Win32;

using TelephoneSip.Core;
using TelephoneSip.Data;

namespace TelephoneSip.UI;

/// <summary>Fiche d'un contact : un prénom ou un nom et au moins un numéro sont obligatoires. Une
/// fiche lue dans un compte externe s'en détache, après confirmation, si l'on modifie un champ relu
/// depuis ce compte.</summary>
public partial class ContactEditorWindow : Window
{
    /// <summary>Séparateur décimal français pour le taux horaire.</summary>
    private static readonly System.Globalization.CultureInfo French =
        System.Globalization.CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>« Aucune » en tête de la liste de types de relation, hors fiche : elle n'existe pas
    /// en base et ne se sauvegarde pas.</summary>
    private static readonly RelationType NoRelation = new()
    {
        Name = "—",
        Color = "#00000000",
    };

    /// <summary>
    /// Repositories passed in by the caller; the window reads and saves through them and never
    /// creates its own.
    /// </summary>
    private readonly ContactRepository _repository;
    private readonly CompanyRepository _companies;
    private readonly RelationTypeRepository _relationTypes;
    /// <summary>
    /// Null for a new contact; otherwise the stored values that are carried over on save (Id,
    /// favourite flag, creation data, source) and used to detect which photo file is already saved.
    /// </summary>
    private readonly Contact? _editing;
    /// <summary>
    /// Each list holds the row objects in screen order; index 0 is treated as the primary entry
    /// when saving, and the remove handlers never let a list become empty.
    /// </summary>
    private readonly List<NumberRow> _numbers = new();
    private readonly List<EmailRow> _emails = new();
    /// <summary>
    /// Replaced as a whole by LoadCompanies; FindCompany, RefreshLogo and the suggestions search
    /// all read it.
    /// </summary>
    private List<Company> _companyList = new();
    private readonly List<CompanyRow> _companyRows = new();
    /// <summary>
    /// Path of the photo currently shown, null when there is none; it may be the stored photo of
    /// _editing or a file imported in this session.
    /// </summary>
    private string? _photoPath;
    /// <summary>
    /// Set as soon as the photo is replaced or removed; together with a path that differs from
    /// _editing.PhotoPath it marks a file that no stored contact uses yet.
    /// </summary>
    private bool _photoChanged;
    /// <summary>
    /// Set just before the dialog closes after a save or a delete, so the Closing handler keeps the
    /// photo file.
    /// </summary>
    private bool _saved;

    public ContactEditorWindow(ContactRepository repository, CompanyRepository companies,
        RelationTypeRepository relationTypes, Contact? contact, string? number, bool timeTracking)
    {
        // Must run first: every named control used below is created by InitializeComponent.
        InitializeComponent();
        _repository = repository;
        _companies = companies;
        _relationTypes = relationTypes;
        _editing = contact;
        // Le suivi du temps est un plus optionnel : sans lui, la section Dossier/Taux horaire est masquée.
        BillingFields.Visibility = timeTracking ? Visibility.Visible : Visibility.Collapsed;

        // Entry 0 stands for "no language"; on save any index above 0 is stored as the language
        // and index 0 as null.
        LanguageBox.Items.Add("—");
        foreach (string l in ContactLabels.Languages)
            LanguageBox.Items.Add(l);
        LanguageBox.SelectedIndex = 0;
        // Consent index 0 means none, 1 opt-in and 2 opt-out, the same mapping that is read here
        // and written on save.
        ConsentBox.SelectedIndex = 0;
        // Relation types and companies are loaded before the rows are filled, so the FindCompany
        // lookups done by RefreshLogo at the end of the constructor have a list to search.
        LoadRelationTypes(contact?.RelationType);
        LoadCompanies();

        if (contact != null)
        {
            FormTitle.Text = Title = "Modifier le contact";
            // A contact without creation or change dates gets a fixed notice instead of an empty
            // line.
            DatesText.Text = contact.HasDates ? contact.DatesText : "Fiche antérieure à la version 2.0 : dates inconnues";
            DatesText.Visibility = Visibility.Visible;
            // Separate first and last names take priority; only when both are blank is the single
            // display Name split, e.g. "Marie Curie" becomes "Marie" and "Curie".
            if (!string.IsNullOrWhiteSpace(contact.FirstName) || !string.IsNullOrWhiteSpace(contact.LastName))
            {
                FirstNameBox.Text = contact.FirstName ?? "";
                LastNameBox.Text = contact.LastName ?? "";
            }
            else
            {
                (FirstNameBox.Text, LastNameBox.Text) = SplitName(contact.Name);
            }
            JobBox.Text = contact.JobTitle ?? "";
            // une ligne par entreprise ; à défaut de liste, l'entreprise principale de la fiche
            foreach (string c in contact.CompanyNames.Count > 0 ? contact.CompanyNames : [contact.Company ?? ""])
                AddCompanyRow(c);
            foreach (ContactNumber n in contact.Numbers)
                AddNumberRow(n.Label, n.Number);
            foreach (ContactEmail m in contact.Emails)
                AddEmailRow(m.Label, m.Email);
            AddressesBox.Load(contact.Addresses);
            LinksBox.Load(contact.Links);
            // Une langue qui n'est pas dans la liste proposée reste affichée : elle est ajoutée à la
            // liste plutôt que remplacée au premier enregistrement.
            if (!string.IsNullOrWhiteSpace(contact.Language))
            {
                if (!LanguageBox.Items.Contains(contact.Language))
                    LanguageBox.Items.Add(contact.Language);
                LanguageBox.SelectedItem = contact.Language;
            }
            // Any consent value other than "optin" or "optout", including null, falls back to
            // index 0 (none).
            ConsentBox.SelectedIndex = contact.Consent == "optin" ? 1
                : contact.Consent == "optout" ? 2 : 0;
            ConsentDate.SelectedDate = contact.ConsentAt?.LocalDateTime.Date;
            AnnotationBox.Text = contact.Annotation ?? "";
            CaseBox.Text = contact.CaseName ?? "";
            // Formatted with the fr-FR culture and "0.##": 87.5 shows as "87,5" and 150 as "150",
            // which is the form the save parser reads back.
            RateBox.Text = contact.HourlyRate is { } rate
                ? rate.ToString("0.##", French) : "";
            // The photo path starts as the stored one with _photoChanged false, so nothing is
            // deleted until the user changes it.
            _photoPath = contact.PhotoPath;
            DeleteButton.Visibility = Visibility.Visible;
            // Fiche lue dans un compte externe : le titre et le message le rappellent, et elle ne
            // se supprime pas d'ici.
            if (contact.IsExternal)
            {
                // An external contact gets a title naming its source, no Delete button and a
                // message listing which fields are local and which edits detach it; the billing
                // fields are mentioned only when they are shown.
                FormTitle.Text = Title = "Contact " + contact.SourceLabel;
                DeleteButton.Visibility = Visibility.Collapsed;
                MessageText.Text = "Fiche lue dans votre compte " + contact.SourceLabel
                    + ". Fonction, type de relation, adresse, liens, consentement, photo, annotation"
                    + (BillingFields.Visibility == Visibility.Visible ? ", dossier et taux horaire" : "")
                    + " sont propres à AlloDesk et conservés. Si vous modifiez le nom, le numéro principal, l'entreprise ou l'e-mail principal, la fiche devient une fiche AlloDesk et ne suit plus votre compte "
                    + contact.SourceLabel + " (le contact y reste inchangé).";
                MessageText.Visibility = Visibility.Visible;
            }
        }
        else
        {
            FormTitle.Text = Title = "Nouveau contact";
            // A new contact starts with the number it was opened for, and the label is guessed
            // from that number.
            AddNumberRow(ContactLabels.GuessNumberLabel(number), number ?? "");
        }
        // Each row list is topped up to one empty row, so _numbers[0] is always valid in the
        // Loaded handler and in OnSaveClick.
        if (_numbers.Count == 0) AddNumberRow("mobile", "");
        if (_companyRows.Count == 0) AddCompanyRow("");
        if (_editing == null)
        {
            // Only a new contact needs empty lists here; an edited one was loaded above with its
            // own addresses and links.
            AddressesBox.Load(new List<PostalAddress>());
            LinksBox.Load(new List<WebLink>());
        }
        if (_emails.Count == 0) AddEmailRow("pro", "");
        // RefreshAvatar also calls RefreshLogo, so the circle and its tooltip reflect the photo or
        // the company logo from the start.
        RefreshAvatar();
        RefreshLogo();
        // A photo imported in this session that differs from the stored one is deleted when the
        // window closes without a save; the stored photo itself is never deleted here.
        Closing += (_, _) =>
        {
            // Fermeture sans enregistrer : la photo importée entre-temps est supprimée.
            if (!_saved && _photoChanged && _photoPath != null && _photoPath != _editing?.PhotoPath)
                ContactImages.Delete(_photoPath);
        };
        Loaded += (_, _) =>
        {
            // Focus goes to the first name when both names are empty, to the first number when the
            // names are set but that number is empty, and otherwise back to the first name.
            if (FirstNameBox.Text.Length == 0 && LastNameBox.Text.Length == 0)
                FirstNameBox.Focus();
            else if (_numbers[0].Input.Text.Length == 0)
                _numbers[0].Input.FocusNumber();
            else
                FirstNameBox.Focus();
        };
    }

    /// <summary>Identifiant du contact après un enregistrement.</summary>
    public long? SavedId { get; private set; }

    /// <summary>Vrai si la fiche a été supprimée.</summary>
    public bool Deleted { get; private set; }

    /// <summary>Préremplit le nom si le prénom et le nom sont encore vides.</summary>
    public void PresetName(string name)
    {
        // Fills the names only while both are still blank, so it never overwrites what the user or
        // the edited contact already put there.
        if (FirstNameBox.Text.Trim().Length == 0 && LastNameBox.Text.Trim().Length == 0)
            (FirstNameBox.Text, LastNameBox.Text) = SplitName(name);
    }

    /// <summary>Découpe un nom libre en prénom et nom : le premier mot, puis le reste.</summary>
    private static (string firstName, string lastName) SplitName(string name)
    {
        // Splits at the first space after trimming: "  Jean Pierre Martin " gives "Jean" and
        // "Pierre Martin", while a single word such as "Martin" has no space (-1) and goes
        // entirely into the last name.
        string trimmed = name.Trim();
        int space = trimmed.IndexOf(' ');
        return space <= 0 ? ("", trimmed) : (trimmed[..space], trimmed[(space + 1)..].Trim());
    }

    /// <summary>Nom d'affichage du contact, calculé avec les règles partagées du carnet.</summary>
    private string FullName => Contact.FullName(FirstNameBox.Text, LastNameBox.Text);

    /// <summary>Le cercle de l'avatar affiche la photo du contact, sinon le logo, sinon les
    /// initiales. Cliquable : le menu propose de changer ou retirer la photo.</summary>
    private void RefreshAvatar()
    {
        // Shows "?" for an empty name and otherwise the initials from Contact.InitialsOf.
        PhotoButton.Content = FullName.Length == 0 ? "?" : Contact.InitialsOf(FullName);
        // When both names are filled, the first letter of each replaces those initials, e.g.
        // "jean" and "dupont" give "JD".
        if (FirstNameBox.Text.Trim().Length > 0 && LastNameBox.Text.Trim().Length > 0)
            PhotoButton.Content =
                (FirstNameBox.Text.Trim()[..1] + LastNameBox.Text.Trim()[..1]).ToUpperInvariant();
        RefreshLogo();
    }

    /// <summary>
    /// The photo takes precedence over the logo; the logo is taken from the first company row whose
    /// text matches a saved company that has a loadable logo.
    /// </summary>
    private void RefreshLogo()
    {
        // Cercle : la photo du contact si elle existe, sinon le logo de l'entreprise liée (la
        // première qu'on trouve parmi celles des lignes).
        ImageSource? logo = _companyRows.Select(r => FindCompany(r.Box.Text))
            .Where(c => c != null).Select(c => ContactImages.Load(c!.LogoPath))
            .FirstOrDefault(i => i != null);
        ImageSource? photo = ContactImages.Load(_photoPath);
        PhotoButton.Tag = photo ?? logo;
        PhotoButton.ToolTip = photo != null
            ? "Photo du contact : cliquez pour la changer ou la retirer"
            : logo != null ? "Logo de l'entreprise (pas de photo) : cliquez pour ajouter une photo du contact"
            : "Photo du contact : cliquez pour en choisir une";
    }

    private void OnNameChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Guards against being called before PhotoButton exists, when TextChanged can fire while
        // the controls are still being built.
        if (PhotoButton != null) RefreshAvatar();
    }

    private void OnPhotoClick(object sender, RoutedEventArgs e)
    {
        // A new menu is built on every click, so its entries always match the current photo state.
        var menu = new ContextMenu { PlacementTarget = PhotoButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        var choose = new MenuItem { Header = _photoPath == null ? "Choisir une photo…" : "Changer la photo…", Icon = FindResource("Icon.Camera") };
        choose.Click += (_, _) => ChoosePhoto();
        menu.Items.Add(choose);
        if (_photoPath != null)
        {
            var remove = new MenuItem { Header = "Retirer la photo", Icon = FindResource("Icon.Trash") };
            remove.Click += (_, _) =>
            {
                // Only a file imported in this session is deleted at once; the stored photo of
                // _editing stays on disk until a save confirms its removal.
                if (_photoChanged && _photoPath != _editing?.PhotoPath) ContactImages.Delete(_photoPath);
                _photoPath = null;
                // Marked as changed even though the path is now null, so that saving deletes the
                // previously stored photo.
                _photoChanged = true;
                RefreshAvatar();
            };
            menu.Items.Add(remove);
        }
        menu.IsOpen = true;
    }

    private void ChoosePhoto()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Photo du contact",
            Filter = "Images (*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp|Tous les fichiers (*.*)|*.*",
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The new image is stored first; the previously imported one is deleted only after
            // this succeeds, so a failure leaves the current photo untouched.
            string path = ContactImages.SaveFile(dialog.FileName, "photo", 512);
            // Deletes the file imported earlier in this session, but never the stored photo of
            // _editing, which is handled on save.
            if (_photoChanged && _photoPath != null && _photoPath != _editing?.PhotoPath)
                ContactImages.Delete(_photoPath);
            _photoPath = path;
            _photoChanged = true;
            RefreshAvatar();
        }
        catch (Exception ex)
        {
            // Any failure while reading or storing the image ends here, and the photo state stays
            // as it was.
            ShowMessage("Image illisible : " + ex.Message);
        }
    }

    private void LoadCompanies()
    {
        // A read failure leaves an empty list, so the editor still works, just without suggestions
        // or logos.
        try { _companyList = _companies.GetAll(); }
        catch (Exception ex)
        {
            _companyList = new();
            ShowMessage("Lecture des entreprises impossible : " + ex.Message);
        }
    }

    /// <summary>Entreprise du carnet correspondant au nom saisi (sans distinction de casse), s'il y
    /// en a une.</summary>
    private Company? FindCompany(string name)
    {
        // Blank input matches nothing; otherwise the first saved company whose trimmed name equals
        // the text, ignoring case, is returned.
        string wanted = (name ?? "").Trim();
        return wanted.Length == 0 ? null : _companyList.FirstOrDefault(c =>
            string.Equals(c.Name.Trim(), wanted, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>Ajoute une ligne d'entreprise, même affichage que les téléphones et les e-mails.</summary>
    private void AddCompanyRow(string name)
    {
        // Each row docks the remove button and the company-card button on the right, and the text
        // box with its suggestion popup fills the rest.
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var remove = new Button
        {
            Style = (Style)FindResource("IconBtn"), Width = 40, Height = 40,
            Margin = new Thickness(6, 0, 0, 0), ToolTip = "Détacher cette entreprise",
            Content = new IconView
            {
                Width = 16, Height = 16, Foreground = (Brush)FindResource("MutedBrush"),
                Data = (Geometry)FindResource("Icon.Close"),
            },
        };
        DockPanel.SetDock(remove, Dock.Right);
        var card = new Button
        {
            Style = (Style)FindResource("BtnSoft"), Padding = new Thickness(12, 0, 12, 0),
            Height = 44, Margin = new Thickness(8, 0, 0, 0),
            ToolTip = "Fiche de l'entreprise : SIRET, TVA, site web, adresses, numéros, logo",
            Content = new StackPanel { Orientation = Orientation.Horizontal, Children =
            {
                new IconView { Width = 16, Height = 16, Foreground = (Brush)FindResource("InkBrush"),
                    Data = (Geometry)FindResource("Icon.Building") },
                new TextBlock { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    Text = "Fiche entreprise" },
            } },
        };
        DockPanel.SetDock(card, Dock.Right);
        AutomationProperties.SetHelpText(card, "Fiche entreprise");
        var box = new TextBox
        {
            Style = (Style)FindResource("HintBox"),
            Tag = _companyRows.Count == 0 ? "Nom de l'entreprise (facultatif)" : "Autre entreprise",
            MaxLength = 80, Text = name,
        };
        var suggestions = new ListBox
        {
            MaxHeight = 220, BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            ItemTemplate = (DataTemplate)FindResource("CompanySuggestionTemplate"),
        };
        // StaysOpen is true, so the popup is closed explicitly: by losing focus, Escape, picking
        // an entry or opening the company card.
        var popup = new System.Windows.Controls.Primitives.Popup
        {
            PlacementTarget = box, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            StaysOpen = true, AllowsTransparency = true, VerticalOffset = 4,
            Child = new Border
            {
                Background = (Brush)FindResource("CardBrush"), BorderBrush = (Brush)FindResource("LineBrush"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(6),
                Child = suggestions,
            },
        };
        // The popup width is bound to the text box's ActualWidth, so the suggestion list stays as
        // wide as its row.
        popup.SetBinding(WidthProperty,
            new System.Windows.Data.Binding("ActualWidth") { Source = box });
        var layout = new Grid();
        layout.Children.Add(box);
        layout.Children.Add(popup);
        row.Children.Add(remove);
        row.Children.Add(card);
        row.Children.Add(layout);
        // The row object is created before the handlers are attached, so each closure refers to
        // its own row.
        var companyRow = new CompanyRow { Panel = row, Box = box, Popup = popup, List = suggestions };
        remove.Click += (_, _) => RemoveCompanyRow(companyRow);
        card.Click += (_, _) => OpenCompanyCard(companyRow);
        // The initial name was set in the initializer before this handler was attached, so loading
        // a row does not open suggestions.
        box.TextChanged += (_, _) => OnCompanyTextChanged(companyRow);
        box.PreviewKeyDown += (_, e) => OnCompanyKeyDown(companyRow, e);
        // La liste reste ouverte si le focus passe dans la liste elle-même.
        box.LostKeyboardFocus += (_, e) =>
        {
            if (e.NewFocus is not DependencyObject next || !suggestions.IsAncestorOf(next))
                popup.IsOpen = false;
        };
        // Picks on mouse down and marks the event handled, so the click chooses the company before
        // the ListBox handles the press itself.
        suggestions.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject from &&
                ItemsControl.ContainerFromElement(suggestions, from) is ListBoxItem item &&
                item.DataContext is Company chosen)
            {
                PickCompany(companyRow, chosen);
                e.Handled = true;
            }
        };
        _companyRows.Add(companyRow);
        CompaniesPanel.Children.Add(row);
    }

    /// <summary>
    /// With one row left the text is cleared instead, and the resulting TextChanged refreshes the
    /// logo.
    /// </summary>
    private void RemoveCompanyRow(CompanyRow row)
    {
        // Jamais de liste vide : la dernière ligne se vide au lieu de disparaître.
        if (_companyRows.Count == 1)
        {
            row.Box.Text = "";
            return;
        }
        _companyRows.Remove(row);
        CompaniesPanel.Children.Remove(row.Panel);
        // A removed row may have supplied the logo, so the circle is recomputed.
        RefreshLogo();
    }

    private void OnAddCompanyClick(object sender, RoutedEventArgs e)
    {
        AddCompanyRow("");
        _companyRows[^1].Box.Focus();
    }

    /// <summary>Propose les entreprises du carnet qui correspondent au texte de cette ligne,
    /// sauf celles déjà choisies ailleurs dans la fiche.</summary>
    private void OnCompanyTextChanged(CompanyRow row)
    {
        string text = row.Box.Text.Trim();
        // Names already typed in other rows are excluded so one company is not proposed twice; the
        // comparison ignores case.
        var taken = new HashSet<string>(_companyRows.Where(r => r != row)
                .Select(r => r.Box.Text.Trim()), StringComparer.CurrentCultureIgnoreCase);
        // Example: typing "ac" with saved "Acme" and "Acacia", while another row already holds
        // "Acacia", proposes only "Acme"; a name equal to the text itself is never proposed, and
        // at most 8 are listed.
        var matches = text.Length == 0
            ? new List<Company>()
            : _companyList.Where(c => c.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                && !string.Equals(c.Name.Trim(), text, StringComparison.CurrentCultureIgnoreCase)
                && !taken.Contains(c.Name.Trim())).Take(8).ToList();
        row.List.ItemsSource = matches;
        // Opens only while the box has focus, so text set by code, such as after the company card
        // closes, does not pop up a list.
        row.Popup.IsOpen = matches.Count > 0 && (row.Box.IsKeyboardFocusWithin || row.Box.IsFocused);
        RefreshLogo();
    }

    /// <summary>Échap ferme la liste ; flèche bas passe dans la liste ; Entrée choisit la première
    /// proposition.</summary>
    private void OnCompanyKeyDown(CompanyRow row, KeyEventArgs e)
    {
        // Runs on PreviewKeyDown, so these keys are handled before the text box sees them, and
        // only while the list is open.
        if (e.Key == Key.Escape && row.Popup.IsOpen)
        {
            row.Popup.IsOpen = false;
            e.Handled = true;
        }
        else if (e.Key == Key.Down && row.Popup.IsOpen && row.List.Items.Count > 0)
        {
            row.List.SelectedIndex = 0;
            (row.List.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && row.Popup.IsOpen && row.List.Items.Count > 0)
        {
            // Enter always takes the first suggestion, whichever item is highlighted.
            PickCompany(row, (Company)row.List.Items[0]!);
            e.Handled = true;
        }
    }

    /// <summary>Fiche entreprise du carnet ; si le nom ne correspond à rien, une fiche est proposée
    /// avec le domaine des e-mails du contact.</summary>
    private void OpenCompanyCard(CompanyRow row)
    {
        row.Popup.IsOpen = false;
        // The e-mail domain comes from the first e-mail row containing "@"; it is used both for a
        // new company and to fill a missing domain on an existing one.
        Company? current = FindCompany(row.Box.Text);
        if (current == null)
            current = new Company
            {
                Name = row.Box.Text.Trim(),
                EmailDomain = CompanyLogos.DomainOfEmail(
                    _emails.Select(r => r.Box.Text).FirstOrDefault(t => t.Contains('@'))),
            };
        else if (current.EmailDomain == null)
        {
            string? domain = CompanyLogos.DomainOfEmail(
                _emails.Select(r => r.Box.Text).FirstOrDefault(t => t.Contains('@')));
            // This sets the domain on the Company object held in _companyList before the editor
            // opens.
            if (domain != null) current.EmailDomain = domain;
        }
        var window = new CompanyEditorWindow(_companies, current) { Owner = this };
        if (window.ShowDialog() == true)
        {
            // The list is reloaded so the row shows the name as saved, which may have been renamed
            // in the company editor; a deleted company clears the row.
            LoadCompanies();
            if (window.SavedId is { } companyId)
            {
                var company = _companyList.FirstOrDefault(c => c.Id == companyId);
                if (company != null) row.Box.Text = company.Name;
            }
            else if (window.Deleted)
                row.Box.Text = "";
            row.Popup.IsOpen = false;
            RefreshLogo();
        }
    }

    /// <summary>
    /// Setting the text to an exact saved name makes the next suggestion search return nothing, so
    /// the list stays closed.
    /// </summary>
    private static void PickCompany(CompanyRow row, Company company)
    {
        row.Popup.IsOpen = false;
        row.Box.Text = company.Name;
        row.Box.CaretIndex = row.Box.Text.Length;
        row.Box.Focus();
    }

    private void LoadRelationTypes(string? selected)
    {
        RelationBox.Items.Clear();
        // NoRelation always comes first and is compared by reference, so it is never taken for a
        // stored type.
        RelationBox.Items.Add(NoRelation);
        List<RelationType> types;
        // A failed read is ignored and leaves only NoRelation and the selected value.
        try { types = _relationTypes.GetAll(); }
        catch (Exception) { types = new(); }
        foreach (RelationType t in types) RelationBox.Items.Add(t);
        // The stored relation name is matched ignoring case; a name missing from the list gets a
        // temporary entry so it is shown and saved back unchanged.
        RelationType? match = string.IsNullOrWhiteSpace(selected) ? null
            : types.FirstOrDefault(t => string.Equals(t.Name, selected, StringComparison.CurrentCultureIgnoreCase));
        // Une valeur héritée d'une synchronisation et absente de la liste reste affichée.
        if (match == null && !string.IsNullOrWhiteSpace(selected))
        {
            match = new RelationType { Name = selected };
            RelationBox.Items.Add(match);
        }
        RelationBox.SelectedItem = match ?? NoRelation;
    }

    private void OnRelationTypesClick(object sender, RoutedEventArgs e)
    {
        // Keeps the selected name before the types editor opens, since a rename there would
        // otherwise lose the selection.
        string? kept = (RelationBox.SelectedItem as RelationType)?.Name;
        var window = new RelationTypesWindow(_relationTypes) { Owner = this };
        if (window.ShowDialog() != true) return;
        // NoRelation stays selected as is; otherwise the selection follows the name returned by
        // RenamedTo.
        LoadRelationTypes(RelationBox.SelectedItem == NoRelation ? null : window.RenamedTo(kept));
        // ContactDirectory is given the updated list of relation types after the dialog.
        ContactDirectory.LoadRelationTypes(_relationTypes.GetAll());
    }

    /// <summary>Sélecteur de libellé réutilisable : liste + champ libre.</summary>
    private ComboBox LabelBox(IReadOnlyList<KeyValuePair<string, string>> labels, string? selected) =>
        LabelPicker.Create(labels, selected, this, "Libellé",
            "Astreinte, Assistante, Ligne directe…");

    /// <summary>Bouton retirer commun aux lignes numéro et e-mail (carré, aligné sur la saisie).</summary>
    private Button RemoveButton(string tooltip, RoutedEventHandler click)
    {
        // Shared by number and e-mail rows; company rows build the same button inline.
        var b = new Button
        {
            Style = (Style)FindResource("IconBtn"), Width = 40, Height = 40,
            Margin = new Thickness(6, 0, 0, 0), ToolTip = tooltip,
            Content = new IconView
            {
                Width = 16, Height = 16, Foreground = (Brush)FindResource("MutedBrush"),
                Data = (Geometry)FindResource("Icon.Close"),
            },
        };
        b.Click += click;
        return b;
    }

    private void AddNumberRow(string label, string number)
    {
        var input = new PhoneInput();
        // The number is set before the row is shown; an empty string gives an empty input.
        input.SetNumber(number);
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var selector = LabelBox(ContactLabels.NumberLabels, label);
        var data = new NumberRow { Panel = row, Label = selector, Input = input };
        var remove = RemoveButton("Retirer ce numéro",
            (_, _) => RemoveNumberRow(data));
        DockPanel.SetDock(remove, Dock.Right);
        DockPanel.SetDock(selector, Dock.Left);
        row.Children.Add(remove);
        row.Children.Add(selector);
        row.Children.Add(input);
        _numbers.Add(data);
        NumbersPanel.Children.Add(row);
    }

    /// <summary>
    /// With one row left the input is cleared instead; OnSaveClick and the Loaded handler rely on
    /// _numbers[0] existing.
    /// </summary>
    private void RemoveNumberRow(NumberRow row)
    {
        // Jamais de liste vide : la dernière ligne se vide au lieu de disparaître.
        if (_numbers.Count == 1)
        {
            row.Input.SetNumber("");
            return;
        }
        _numbers.Remove(row);
        NumbersPanel.Children.Remove(row.Panel);
    }

    private void OnAddNumberClick(object sender, RoutedEventArgs e)
    {
        // The first added row is labelled "mobile"; once any row already uses "mobile", later ones
        // get "direct".
        string label = _numbers.Any(r => LabelPicker.Value(r.Label) == "mobile")
            ? "direct" : "mobile";
        AddNumberRow(label, "");
        _numbers[^1].Input.FocusNumber();
    }

    private void AddEmailRow(string label, string email)
    {
        var box = new TextBox { Style = (Style)FindResource("HintBox"), Tag = "adresse@exemple.fr", MaxLength = 120, Text = email };
        // An e-mail can supply the domain used for a company logo, so each change refreshes the
        // circle.
        box.TextChanged += (_, _) => RefreshLogo();
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var selector = LabelBox(ContactLabels.EmailLabels, label);
        var data = new EmailRow { Panel = row, Label = selector, Box = box };
        var remove = RemoveButton("Retirer cette adresse",
            (_, _) => RemoveEmailRow(data));
        DockPanel.SetDock(remove, Dock.Right);
        DockPanel.SetDock(selector, Dock.Left);
        row.Children.Add(remove);
        row.Children.Add(selector);
        row.Children.Add(box);
        _emails.Add(data);
        EmailsPanel.Children.Add(row);
    }

    private void RemoveEmailRow(EmailRow row)
    {
        // Jamais de liste vide : la dernière ligne se vide au lieu de disparaître.
        if (_emails.Count == 1)
        {
            row.Box.Text = "";
            return;
        }
        _emails.Remove(row);
        EmailsPanel.Children.Remove(row.Panel);
    }

    private void OnAddEmailClick(object sender, RoutedEventArgs e)
    {
        // Same labelling rule as numbers: "pro" first, then "perso" once a "pro" row exists.
        string label = _emails.Any(r => LabelPicker.Value(r.Label) == "pro")
            ? "perso" : "pro";
        AddEmailRow(label, "");
        _emails[^1].Box.Focus();
    }

    private void OnConsentChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guards against a call before ConsentDate exists while the window is being built.
        if (ConsentDate == null) return;
        // Choosing "none" clears the date; choosing a consent keeps any date already set or
        // defaults to today.
        if (ConsentBox.SelectedIndex == 0) ConsentDate.SelectedDate = null;
        else if (ConsentDate.SelectedDate == null) ConsentDate.SelectedDate = DateTime.Today;
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // Checks run in a fixed order (name, numbers, e-mails, rate, then detaching), and the
        // first failure shows a message, focuses the field and returns without saving.
        string name = FullName;
        if (name.Length == 0)
        {
            ShowMessage("Indiquez le prénom ou le nom du contact.");
            FirstNameBox.Focus();
            return;
        }
        var numbers = new List<ContactNumber>();
        foreach (NumberRow row in _numbers)
        {
            string value = row.Input.Text.Trim();
            // Empty number rows are skipped; each filled one must pass ToDialString, and the
            // stored form is the normalized one when PhoneInput provides it.
            if (value.Length == 0) continue;
            if (PhoneNumberFormatter.ToDialString(value, out string? error) == null)
            {
                ShowMessage(error ?? "Numéro invalide.");
                row.Input.FocusNumber();
                return;
            }
            numbers.Add(new ContactNumber { Label = LabelPicker.Value(row.Label), Number = row.Input.Normalized ?? value });
        }
        // At least one valid number is required because numbers[0] becomes the primary Number.
        if (numbers.Count == 0)
        {
            ShowMessage("Indiquez au moins un numéro.");
            _numbers[0].Input.FocusNumber();
            return;
        }
        var emails = new List<ContactEmail>();
        foreach (EmailRow row in _emails)
        {
            string value = row.Box.Text.Trim();
            if (value.Length == 0) continue;
            if (!value.Contains('@') || value.IndexOf('@') == value.Length - 1 || value.Contains(' '))
            {
                ShowMessage("Adresse e-mail invalide : " + value);
                row.Box.Focus();
                return;
            }
            emails.Add(new ContactEmail { Label = LabelPicker.Value(row.Label), Email = value });
        }
        // Sans la section Dossier/Taux horaire, les valeurs déjà enregistrées sont conservées.
        double? rate = _editing?.HourlyRate;
        string? caseName = _editing?.CaseName;
        if (BillingFields.Visibility == Visibility.Visible)
        {
            caseName = CaseBox.Text.Trim();
            rate = null;
            // Une saisie d'euros, séparateur décimal à la française comme tout le reste de l'appli.
            string rateText = RateBox.Text.Trim().Replace(" ", "").Replace("€", "").Replace('.', ',');
            if (rateText.Length > 0)
            {
                // Accepted range is 0 up to but not including 100000; an empty field saves as no
                // rate.
                if (!double.TryParse(rateText, NumberStyles.Number, French,
                        out double euros) || euros < 0 || euros >= 100_000)
                {
                    ShowMessage("Taux horaire : un montant en euros, par exemple 150 ou 87,50.");
                    RateBox.Focus();
                    return;
                }
                rate = euros;
            }
        }
        // Company names are trimmed, empty rows dropped and duplicates removed ignoring case, so
        // "Acme" and "acme " keep only the first; the first name left becomes the main Company.
        var companyNames = _companyRows.Select(r => r.Box.Text.Trim()).Where(n => n.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
        string company = companyNames.Count > 0 ? companyNames[0] : "";
        string? email1 = emails.Count > 0 ? emails[0].Email : null;
        // Fiche d'un compte externe : une modification du nom, du numéro principal, de l'entreprise
        // ou de l'e-mail principal la détache de ce compte, après confirmation.
        string? source = _editing?.Source;
        string? externalId = _editing?.ExternalId;
        if (_editing != null && _editing.IsExternal)
        {
            // Compares the new name, first number, main company and first e-mail with the stored
            // values; a change to any of these detaches the contact, while other fields keep the
            // link.
            bool consequentialChange = name != _editing.Name
                || numbers[0].Number != _editing.Number
                || company != (_editing.Company ?? "").Trim()
                || email1 != _editing.Email;
            if (consequentialChange)
            {
                // Cancelling returns without saving and leaves the form as typed.
                if (!MessageWindow.Confirm(this, "Détacher la fiche de " + _editing.SourceLabel,
                        "Vous modifiez le nom, le numéro principal, l'entreprise ou l'e-mail principal d'une fiche lue dans votre compte " + _editing.SourceLabel + ".\n\nElle deviendra une fiche AlloDesk et ne sera plus mise à jour depuis ce compte. Le contact dans " + _editing.SourceLabel + " n'est pas modifié.",
                        "Détacher et enregistrer", "Annuler", danger: false))
                    return;
                source = null;
                externalId = null;
            }
        }
        // CompanyId is set only when the main company matches a saved company; a free-typed name
        // is stored as text alone.
        Company? link = FindCompany(company);
        string? consent = ConsentBox.SelectedIndex == 1 ? "optin"
            : ConsentBox.SelectedIndex == 2 ? "optout" : null;
        try
        {
            var contact = new Contact
            {
                Id = _editing?.Id ?? 0,
                Name = name, FirstName = FirstNameBox.Text.Trim(), LastName = LastNameBox.Text.Trim(), JobTitle = JobBox.Text.Trim(),
                Number = numbers[0].Number, Numbers = numbers, Emails = emails, Email = email1,
                IsFavorite = _editing?.IsFavorite ?? false, Source = source, ExternalId = externalId,
                Company = company, CompanyId = link?.Id, CompanyNames = companyNames,
                RelationType = RelationBox.SelectedItem is RelationType t && t != NoRelation ? t.Name : null,
                Language = LanguageBox.SelectedIndex > 0 ? LanguageBox.SelectedItem as string : null,
                Consent = consent,
                ConsentAt = consent != null ? ConsentDate.SelectedDate is { } d ? new DateTimeOffset(d) : DateTimeOffset.Now : null,
                Addresses = AddressesBox.Collect(), Links = LinksBox.Collect(),
                Annotation = AnnotationBox.Text.Trim(),
                PhotoPath = _photoPath,
                CaseName = caseName,
                HourlyRate = rate,
                CreatedAt = _editing?.CreatedAt,
                CreatedBy = _editing?.CreatedBy,
            };
            // The repository result becomes SavedId for the caller.
            SavedId = _repository.Save(contact);
            // The previous stored photo is deleted only after a successful save, so a failed save
            // keeps the old file that is still referenced.
            if (_photoChanged && _editing?.PhotoPath != null && _editing.PhotoPath != _photoPath)
                ContactImages.Delete(_editing.PhotoPath);
            // Set before DialogResult closes the window, so the Closing handler keeps the newly
            // saved photo.
            _saved = true;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ShowMessage("Enregistrement impossible : " + ex.Message);
        }
    }

    /// <summary>
    /// Only an edited contact can be deleted, and the button is hidden for external ones.
    /// </summary>
    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        if (_editing == null) return;
        if (!MessageWindow.Confirm(this, "Supprimer le contact",
                "Le contact « " + _editing.Name + " » sera supprimé du carnet.",
                "Supprimer", "Annuler", danger: true)) return;
        try
        {
            _repository.Delete(_editing.Id);
            // The stored photo file is deleted after the database record.
            ContactImages.Delete(_editing.PhotoPath);
            Deleted = true;
            _saved = true;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ShowMessage("Suppression impossible : " + ex.Message);
        }
    }

    private void ShowMessage(string message)
    {
        // Validation and error messages use the same text block as the external-account notice and
        // replace it.
        MessageText.Text = message;
        MessageText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Groups the controls of one company row; init-only properties set once in AddCompanyRow.
    /// </summary>
    private sealed class CompanyRow
    {
        public DockPanel Panel { get; init; } = null!;
        public TextBox Box { get; init; } = null!;
        public System.Windows.Controls.Primitives.Popup Popup { get; init; } = null!;
        public ListBox List { get; init; } = null!;
    }

    private sealed class NumberRow
    {
        public DockPanel Panel { get; init; } = null!;
        public ComboBox Label { get; init; } = null!;
        public PhoneInput Input { get; init; } = null!;
    }

    private sealed class EmailRow
    {
        public DockPanel Panel { get; init; } = null!;
        public ComboBox Label { get; init; } = null!;
        public TextBox Box { get; init; } = null!;
    }
}
