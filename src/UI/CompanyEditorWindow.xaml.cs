/*
 * Edits one company record in a modal window and writes it through the repository on save or
 * delete. The constructor copies the company's fields into the form and builds one editable row
 * per phone number. Save checks the name, the numbers and the SIRET, copies the values back into
 * the company and sets DialogResult. Logo handling shares state across several methods: _logoPath
 * holds the image shown, _logoChanged marks that it was replaced or removed here, and
 * DropPendingLogo, the Closing handler and OnSaveClick delete whichever file would otherwise be
 * left unused. A logo comes either from a chosen image file or from a lookup on a domain taken
 * from the web link, the e-mail box or the stored domain.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelephoneSip.Core;
using TelephoneSip.Data;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;

namespace TelephoneSip.UI;

/// <summary>
/// The dedicated sheet of a company: logo, numbers, addresses, links, a SIRET and its contacts.
/// The logo can be taken from a website: typing an e-mail or the web address is enough, and the
/// button looks it up from that domain (CompanyLogos).
/// </summary>
public partial class CompanyEditorWindow : Window
{
    private readonly CompanyRepository _repository;
    private readonly Company _company;
    /// <summary>
    /// Path of the logo shown; it starts as the saved one and may later point to a file written in
    /// this window that the company does not reference yet.
    /// </summary>
    private string? _logoPath;
    /// <summary>
    /// Set when the logo was replaced or removed here; together with a path different from the
    /// saved one, it tells the cleanup code that the current file is unsaved and can be deleted.
    /// </summary>
    private bool _logoChanged;
    /// <summary>
    /// Read only at save, where a removal by the user records the domain as already checked.
    /// </summary>
    private bool _logoUserChosen; // they picked or removed the logo themselves
    /// <summary>
    /// Set just before the window closes after a successful save or delete, so the Closing handler
    /// leaves the logo file alone.
    /// </summary>
    private bool _saved;
    /// <summary>
    /// Stops a second lookup from starting while one runs, and disables the menu entry meanwhile.
    /// </summary>
    private bool _fetching;

    // Every number the card holds, in display order.
    private readonly System.Collections.Generic.List<NumberRow> _numbers = new();

    /// <summary>
    /// Builds one phone row with a label picker, a number input and a remove button, and registers
    /// it in both _numbers and NumbersPanel; the two must stay in step, since save reads _numbers
    /// while the user sees the panel.
    /// </summary>
    private void AddNumberRow(string? label, string? number)
    {
        var input = new PhoneInput();
        input.SetNumber(number);

        var panel = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var picker = LabelPicker.Create(ContactLabels.NumberLabels, label, this,
            "Libellé du numéro", "Service client, Agence de Lyon, Astreinte…");
        var row = new NumberRow { Panel = panel, Label = picker, Input = input };

        var remove = new Button
        {
            Style = (Style)FindResource("IconBtn"),
            Width = 40,
            Height = 40,
            Margin = new Thickness(6, 0, 0, 0),
            ToolTip = "Retirer ce numéro",
            Content = new IconView
            {
                Width = 16, Height = 16,
                Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush"),
                Data = (Geometry)FindResource("Icon.Close"),
            },
        };
        remove.Click += (s, e) =>
        {
            // The last remaining row is emptied instead of removed, so the card always keeps one
            // input.
            if (_numbers.Count == 1)
            {
                row.Input.SetNumber("");
                return;
            }

            _numbers.Remove(row);
            NumbersPanel.Children.Remove(row.Panel);
        };

        // The input is added last, so it takes the space left between the picker on the left and
        // the button on the right.
        DockPanel.SetDock(remove, Dock.Right);
        DockPanel.SetDock(picker, Dock.Left);
        panel.Children.Add(remove);
        panel.Children.Add(picker);
        panel.Children.Add(input);
        _numbers.Add(row);
        NumbersPanel.Children.Add(panel);
    }

    private void OnAddNumberClick(object sender, RoutedEventArgs e)
    {
        // On an empty card the first row gets the "standard" label and later rows get "direct";
        // focus then moves to the new row's number.
        AddNumberRow(_numbers.Count == 0 ? "standard" : "direct", "");
        _numbers[^1].Input.FocusNumber();
    }

    public CompanyEditorWindow(CompanyRepository repository, Company company)
    {
        InitializeComponent();

        _repository = repository;
        _company = company;
        _logoPath = company.LogoPath;

        NameBox.Text = company.Name;
        SiretBox.Text = company.Siret ?? "";
        VatBox.Text = company.Vat ?? "";
        EmailBox.Text = company.Email ?? "";
        LinksBox.Load(company.Links);
        foreach (ContactNumber number in company.Numbers) AddNumberRow(number.Label, number.Number);
        // A card with no stored numbers gets one "standard" row filled from its Phone field, so
        // the list is never empty.
        if (_numbers.Count == 0) AddNumberRow("standard", company.Phone ?? "");
        AddressesBox.Load(company.Addresses);
        AnnotationBox.Text = company.Annotation ?? "";

        // An Id of zero marks a company not saved yet, which gets no dates, no delete button and a
        // different contacts line.
        if (company.Id != 0)
        {
            Title = FormTitle.Text = "Fiche entreprise";
            DatesText.Text = company.HasDates ? company.DatesText : "";
            DatesText.Visibility = company.HasDates ? Visibility.Visible : Visibility.Collapsed;
            DeleteButton.Visibility = Visibility.Visible;
            ContactsText.Text = company.ContactCount == 0
                                    ? "Aucun contact n'est rattaché à cette entreprise pour l'instant."
                                    : company.ContactCount == 1
                                        ? "1 contact est rattaché à cette entreprise."
                                        : $"{company.ContactCount} contacts sont rattachés à cette entreprise.";
        }
        else
        {
            Title = FormTitle.Text = "Nouvelle entreprise";
            ContactsText.Text = "L'entreprise est rattachée au contact dès l'enregistrement de sa fiche.";
        }

        RefreshLogo();
        // If the window closes without saving, a logo file fetched or chosen here is deleted,
        // unless it is the one already saved.
        Closing += (s, e) =>
        {
            if (!_saved && _logoChanged && _logoPath != null && _logoPath != _company.LogoPath)
                ContactImages.Delete(_logoPath);
        };
        Loaded += (s, e) =>
        {
            NameBox.Focus();
            NameBox.CaretIndex = NameBox.Text.Length;
            // A card without a logo gets one quiet search per domain — once nothing was found
            // there, it stops asking.
            if (_logoPath == null && Domain != null && company.LogoChecked != Domain)
                _ = FetchLogoAsync(explicitRequest: false);
        };
    }

    public long? SavedId { get; private set; }
    public bool Deleted { get; private set; }

    /// <summary>
    /// The first "web" link wins, then the e-mail box, then the stored EmailDomain; the result is
    /// null when none of them yields a domain.
    /// </summary>
    private string? Domain => CompanyLogos.DomainOfWebsite(LinkStore.First(LinksBox.Collect(), "web"))
                              ?? CompanyLogos.DomainOfEmail(EmailBox.Text) ?? _company.EmailDomain;

    private void RefreshLogo()
    {
        // The initials come from a throwaway Company built with the typed name, so the placeholder
        // follows the typing.
        LogoButton.Content = NameBox.Text.Trim().Length == 0 ? "?" : new Company { Name = NameBox.Text }.Initials;
        LogoButton.Tag = ContactImages.Load(_logoPath);
    }

    private void OnNameChanged(object sender, TextChangedEventArgs e)
    {
        // LogoButton can still be null when this fires while the XAML is loading.
        if (LogoButton != null) RefreshLogo();
    }

    private void OnLogoClick(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on each click, so its header and enabled state follow the current
        // Domain and _fetching.
        var menu = new ContextMenu
        {
            PlacementTarget = LogoButton,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };

        var fetch = new MenuItem
        {
            Header = Domain == null ? "Récupérer depuis le site web (indiquez d'abord le site ou un e-mail)"
                                    : $"Récupérer depuis {Domain}",
            Icon = FindResource("Icon.Globe"),
            IsEnabled = Domain != null && !_fetching
        };
        fetch.Click += async (s, a) => await FetchLogoAsync(explicitRequest: true);
        menu.Items.Add(fetch);

        var file = new MenuItem { Header = "Choisir un fichier image…", Icon = FindResource("Icon.Camera") };
        file.Click += (s, a) => ChooseLogo();
        menu.Items.Add(file);

        if (_logoPath != null)
        {
            var remove = new MenuItem { Header = "Retirer le logo", Icon = FindResource("Icon.Trash") };
            remove.Click += (s, a) =>
            {
                // Any unsaved file is deleted first; marking the removal as the user's own lets
                // save record the domain as checked.
                DropPendingLogo();
                _logoPath = null;
                _logoChanged = true;
                _logoUserChosen = true;
                RefreshLogo();
            };
            menu.Items.Add(remove);
        }

        menu.IsOpen = true;
    }

    private void DropPendingLogo()
    {
        // A file is deleted only when it was produced in this window and is not the saved logo;
        // callers run this before overwriting _logoPath, so replaced files do not pile up on disk.
        if (_logoChanged && _logoPath != null && _logoPath != _company.LogoPath)
            ContactImages.Delete(_logoPath);
    }

    private void ChooseLogo()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Logo de l'entreprise",
            Filter = "Images (*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.ico;*.webp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.ico;*.webp|Tous les fichiers (*.*)|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // If SaveFile throws, the error is shown and the current logo stays as it was, because
            // DropPendingLogo runs only after the copy succeeds.
            string path = ContactImages.SaveFile(dialog.FileName, "logo", 256);
            DropPendingLogo();
            _logoPath = path;
            _logoChanged = true;
            _logoUserChosen = true;
            RefreshLogo();
            ShowStatus("");
        }
        catch (Exception ex)
        {
            ShowMessage($"Image illisible : {ex.Message}");
        }
    }

    /// <summary>
    /// Looks the logo up from the company's domain, on request (the button) or once when a card
    /// without a logo opens. Without a domain nothing is asked; when nothing is found, the initials
    /// stay, and only an explicit request says so.
    /// </summary>
    private async System.Threading.Tasks.Task FetchLogoAsync(bool explicitRequest)
    {
        // The domain is read once, so the status text and LogoChecked use the same value even if
        // the fields change during the await.
        string? domain = Domain;
        if (domain == null || _fetching) return;

        _fetching = true;
        ShowStatus($"Recherche du logo de {domain}…");
        string? file = null;
        try
        {
            // Any exception from the lookup is swallowed and handled like a lookup that found
            // nothing.
            file = await CompanyLogos.FetchAsync(domain);
        }
        catch
        {
        }
        _fetching = false;

        if (file == null)
        {
            ShowStatus(explicitRequest ? $"Aucun logo trouvé pour {domain}. Vous pouvez choisir un fichier image." : "");
            _company.LogoChecked = domain; // nothing to be found there — don't ask again
            return;
        }

        // A found file replaces any unsaved one, which is deleted first, and LogoChecked is set so
        // the quiet search does not run again for this domain.
        DropPendingLogo();
        _logoPath = file;
        _logoChanged = true;
        _company.LogoChecked = domain;
        RefreshLogo();
        ShowStatus($"Logo récupéré depuis {domain}.");
    }

    private void ShowStatus(string text)
    {
        LogoStatus.Text = text;
        LogoStatus.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        string name = NameBox.Text.Trim();
        // Checks run in order (name, each number, SIRET, duplicate name); the first failure shows
        // a message, focuses the field and returns before _company is changed.
        if (name.Length == 0)
        {
            ShowMessage("Indiquez le nom de l'entreprise.");
            NameBox.Focus();
            return;
        }

        var numbers = new System.Collections.Generic.List<ContactNumber>();
        foreach (NumberRow row in _numbers)
        {
            string typed = row.Input.Text.Trim();
            if (typed.Length == 0) continue; // a row left blank isn't a number worth keeping
            // A null from ToDialString means the number is rejected; its own error text is shown,
            // or a generic one when it gives none.
            if (PhoneNumberFormatter.ToDialString(typed, out string? error) == null)
            {
                ShowMessage(error ?? "Numéro invalide.");
                row.Input.FocusNumber();
                return;
            }

            // The normalized form is stored when the input offers one, otherwise the typed text.
            numbers.Add(new ContactNumber { Label = LabelPicker.Value(row.Label), Number = row.Input.Normalized ?? typed });
        }

        // For example "123 456 789 00012" becomes "12345678900012", fourteen characters that parse
        // as a long, so it is accepted; an empty box is saved as an empty string.
        string siret = SiretBox.Text.Replace(" ", "").Trim();
        if (siret.Length > 0 && (siret.Length != 14 || !long.TryParse(siret, out _)))
        {
            ShowMessage("Le SIRET compte 14 chiffres (laissez vide si vous ne le connaissez pas).");
            SiretBox.Focus();
            return;
        }

        Company? clash = _repository.FindByName(name);
        // A name match with another Id is refused; for a new company, whose Id is zero, any match
        // is refused.
        if (clash != null && clash.Id != _company.Id)
        {
            ShowMessage($"Une entreprise « {clash.Name} » existe déjà. Ouvrez sa fiche plutôt que d'en créer une seconde.");
            NameBox.Focus();
            return;
        }

        try
        {
            _company.Name = name;
            _company.Siret = siret;
            _company.Vat = VatBox.Text.Replace(" ", "").Trim().ToUpperInvariant();
            _company.Email = EmailBox.Text.Trim();
            _company.Links = LinksBox.Collect();
            _company.Website = LinkStore.First(_company.Links, "web");
            _company.Numbers = numbers;
            _company.Phone = numbers.Count > 0 ? numbers[0].Number : null; // the first number, as the standard
            _company.Addresses = AddressesBox.Collect();
            _company.Annotation = AnnotationBox.Text.Trim();
            // EmailDomain is worked out in the same order as Domain, but from the values just
            // stored, and keeps the old one when neither gives a domain.
            _company.EmailDomain = CompanyLogos.DomainOfWebsite(_company.Website)
                                    ?? CompanyLogos.DomainOfEmail(_company.Email) ?? _company.EmailDomain;

            string? previous = _company.LogoPath;
            _company.LogoPath = _logoPath;
            // Their own removal isn't undone by the next automatic search.
            if (_logoUserChosen && _logoPath == null)
                _company.LogoChecked = _company.EmailDomain ?? _company.LogoChecked;

            // The previous logo file is deleted only after the repository save succeeds, so a
            // failed save keeps the image the stored record still points to.
            SavedId = _repository.Save(_company);
            if (_logoChanged && previous != null && previous != _logoPath)
                ContactImages.Delete(previous);

            // _saved must be set before DialogResult, because setting DialogResult closes the
            // window and raises Closing, which would otherwise delete the new logo.
            _saved = true;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ShowMessage($"Enregistrement impossible : {ex.Message}");
        }
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        // The warning gets nothing extra for zero contacts and singular or plural wording
        // otherwise.
        string also = _company.ContactCount == 0 ? ""
                      : "\n\n" + (_company.ContactCount == 1 ? "Le contact rattaché garde" : $"Les {_company.ContactCount} contacts rattachés gardent")
                      + " le nom de l'entreprise en texte, sans fiche.";
        if (!MessageWindow.Confirm(this,
                "Supprimer l'entreprise",
                $"La fiche « {_company.Name} » sera supprimée.{also}",
                "Supprimer", "Annuler", danger: true)) return;

        try
        {
            // The logo file is removed only after the repository delete succeeds, so a failed
            // delete keeps the record's image.
            _repository.Delete(_company.Id);
            ContactImages.Delete(_company.LogoPath);
            Deleted = true;
            _saved = true;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ShowMessage($"Suppression impossible : {ex.Message}");
        }
    }

    private void ShowMessage(string message)
    {
        MessageText.Text = message;
        MessageText.Visibility = Visibility.Visible;

    }

    /// <summary>A phone row: its label picker, its dialled control and the panel holding them.</summary>
    private sealed class NumberRow
    {
        public required DockPanel Panel { get; init; }
        public required ComboBox Label { get; init; }
        public required PhoneInput Input { get; init; }
    }
}
