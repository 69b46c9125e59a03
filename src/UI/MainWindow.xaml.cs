/*
 * Hosts the main phone window: the dialer with its keypad, suggestion list and
 * recent/favorite/contact lists, the collapsible side menu, and the line and status menus. The
 * constructor wires the window to a MainViewModel, and SetPages then places the other pages into
 * hosts that ShowPage toggles by visibility. Dial input goes through DialNumber on the view model,
 * and the DialBox caret is moved to the end after each change. Most requests that leave the window
 * (settings, Pro offers, forwarding, notes, blocking, reconnecting) are raised as events for the
 * application to handle. Closing the window hides it unless AllowClose has been set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TelephoneSip.Configuration;
using TelephoneSip.Core;
using TelephoneSip.Data;

namespace TelephoneSip.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Registered as a dependency property so that styles and bindings can react to the compact
        /// menu; it is written only through SetMenuCompact.
        /// </summary>
        public static readonly DependencyProperty IsMenuCompactProperty =
            DependencyProperty.Register(nameof(IsMenuCompact), typeof(bool), typeof(MainWindow),
                new PropertyMetadata(false));

        /// <summary>
        /// The total is 240 pixels. When the list scrolls to within this distance of its bottom,
        /// OnListScrollChanged asks the view model for more rows.
        /// </summary>
        private const double LoadMoreThreshold = 24 + 216;
        /// <summary>
        /// The difference between the full and compact widths (284 − 118 = 166) is the amount the
        /// window grows or shrinks when the menu is toggled.
        /// </summary>
        private const double MenuFullWidth = 284;
        private const double MenuCompactWidth = 118;
        /// <summary>
        /// With the compact menu, SetMenuCompact lowers the minimum by that same 166, giving 974.
        /// </summary>
        private const double WindowMinWidth = 1140;
        /// <summary>
        /// Pressing "0" for this long makes the timer tick and types "+" instead of "0".
        /// </summary>
        private static readonly TimeSpan LongPressDelay = TimeSpan.FromMilliseconds(600);
        private readonly MainViewModel _viewModel;
        /// <summary>
        /// Started on mouse down over the zero key and stopped on mouse up or click. Its Tick sets
        /// _zeroLongPress so that the following click does not also type "0".
        /// </summary>
        private readonly DispatcherTimer _zeroTimer;
        /// <summary>
        /// Set only by the timer tick, and cleared by the next zero press or by the click it
        /// suppresses.
        /// </summary>
        private bool _zeroLongPress;
        /// <summary>
        /// True only while OnSuggestionSelected writes the chosen number, so that the resulting
        /// text change hides the suggestions instead of searching again.
        /// </summary>
        private bool _choosingSuggestion;
        private int _listTab;           // 0 récents, 1 favoris, 2 contacts
        private bool _proLocked;        // fonctions Pro verrouillées
        /// <summary>
        /// Recorded on mouse down, before the nav button's Checked handler has changed the page, so
        /// that OnDialClick can tell whether Dial was already showing.
        /// </summary>
        private bool _dialWasCurrent;
        private bool _contactsWasCurrent;

        private void OnStatusClick(object s, RoutedEventArgs e)
        {
            // The menu opens only if the button has a context menu attached, and it is placed
            // right under the button.
            if (StatusButton.ContextMenu != null)
            {
                StatusButton.ContextMenu.PlacementTarget = StatusButton;
                StatusButton.ContextMenu.Placement = PlacementMode.Bottom;
                StatusButton.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// "Available" clears all three states: do-not-disturb, closed and forwarding.
        /// </summary>
        private void OnAvailableClick(object s, RoutedEventArgs e)
        { _viewModel.IsDoNotDisturb = false; _viewModel.IsClosed = false; _viewModel.IsForwarding = false; }

        private void OnDoNotDisturbClick(object s, RoutedEventArgs e)
        { _viewModel.IsDoNotDisturb = true; }

        private void OnClosedClick(object s, RoutedEventArgs e)
        { _viewModel.IsClosed = true; }

        private void OnVacationClick(object s, RoutedEventArgs e)
        { _viewModel.IsOnVacation = true; }

        private void OnClosedLockedClick(object s, RoutedEventArgs e)
        { ProRequested?.Invoke(); }

        /// <summary>Demande d'ouverture des offres Pro.</summary>
        public event Action? ProRequested;

        private void OnProClick(object s, RoutedEventArgs e)
        { ProRequested?.Invoke(); }

        /// <summary>Compte à rebours de l'essai gratuit dans la barre du haut ; null le masque.</summary>
        public void SetTrialDays(int? daysLeft)
        {
            // Example: null hides the chip; 0 or a negative count gives the last-day text; 1 gives
            // the singular form; 5 gives "Essai Pro : 5 jours restants".
            string? text = daysLeft is { } d
                ? d <= 0 ? "Essai Pro : dernier jour"
                  : d == 1 ? "Essai Pro : 1 jour restant"
                  : $"Essai Pro : {d} jours restants"
                : null;
            SetTrialChip(text, "Essai AlloDesk Pro en cours : cliquer pour les offres");
        }

        /// <summary>Puce de la barre du haut : texte et infobulle au choix (null la masque).</summary>
        public void SetTrialChip(string? text, string tooltip)
        {
            // The tooltip is updated even when the chip is hidden. A null text leaves the previous
            // label in place but hidden.
            TrialChip.Visibility = text != null ? Visibility.Visible : Visibility.Collapsed;
            TrialChip.ToolTip = tooltip;
            // ApplyTemplate makes sure the template parts exist before FindName looks for them;
            // without it, a chip that has not been rendered yet would not yield its text block.
            TrialChip.ApplyTemplate();
            if (text != null && TrialChip.Template.FindName("TrialChipText", TrialChip) is TextBlock txt)
            {
                txt.Text = text;
            }
        }

        /// <summary>Affiche ou masque le bandeau Pro de la barre latérale.</summary>
        public void SetProBlockVisible(bool visible)
        {
            ProBlock.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Texte du bandeau Pro de la barre latérale.</summary>
        public void SetProBlock(string title, string subtitle)
        {
            // The template is applied first so that the title and subtitle blocks can be found
            // even before the block has been displayed. A missing part is silently skipped.
            ProBlock.ApplyTemplate();
            if (ProBlock.Template.FindName("ProTitle", ProBlock) is TextBlock t) t.Text = title;
            if (ProBlock.Template.FindName("ProSubtitle", ProBlock) is TextBlock s) s.Text = subtitle;
        }

        /// <summary>La demande de renvoi d'appels remonte à l'application.</summary>
        public event Action? ForwardRequested;

        private void OnForwardClick(object s, RoutedEventArgs e)
        { ForwardRequested?.Invoke(); }

        private void OnForwardOffClick(object s, RoutedEventArgs e)
        { _viewModel.IsForwarding = false; }

        /// <summary>
        /// The lines popup is closed before the reconnect request is raised.
        /// </summary>
        private void OnReconnectClick(object s, RoutedEventArgs e)
        { LinesPopup.IsOpen = false; ReconnectRequested?.Invoke(); }

        private void OnLinesButtonClick(object s, RoutedEventArgs e)
        { LinesPopup.IsOpen = !LinesPopup.IsOpen; }

        private void OnLineRowClick(object s, RoutedEventArgs e)
        {
            // The row's Tag carries the LineOption; rows without one are ignored, and the popup
            // stays open.
            if ((s as FrameworkElement)?.Tag is MainViewModel.LineOption line)
            {
                _viewModel.SelectedLine = line;
                LinesPopup.IsOpen = false;
            }
        }

        /// <summary>Menu d'état d'une ligne : disponibilité, renvoi et fermetures.</summary>
        private void OnLineStatusClick(object s, RoutedEventArgs e)
        {
            // The status button's Tag identifies the line. If it has none, no menu is built.
            MainViewModel.LineOption? line = (s as FrameworkElement)?.Tag as MainViewModel.LineOption;
            if (line == null) return;

            var menu = new ContextMenu { PlacementTarget = (UIElement)s, Placement = PlacementMode.Bottom };
            // Builds one status item. It is checked only for a real line (not the "all" entry)
            // whose current status equals this item's status code. Clicking it sends the request
            // to the view model and sets the lines popup open again.
            MenuItem Make(string header, string status, string icon, bool enabled = true)
            {
                var item = new MenuItem { Header = header, Icon = FindResource(icon), IsChecked = !line.IsAll && line.Status == status, IsEnabled = enabled };
                item.Click += (s, a) => { _viewModel.RequestLineStatus(line, status); LinesPopup.IsOpen = true; };
                return item;
            }

            // A destination counts as known for the "all" entry, for a line without an Id, or when
            // the line has a forward number. Only a specific line with an Id and no forward number
            // falls into the else branch below, which is why line.Id can be used there without a
            // null check.
            bool hasDestination = line.IsAll || line.Id == null || line.ForwardText != null;
            // Example: a single line forwarding to a number gets a header naming that number; the
            // "all" entry or a line without an Id gets the plain header; a line with an Id and no
            // forward number gets the "no number" header.
            string forwardHeader = !line.IsAll && line.ForwardText != null
                ? $"Renvoi d'appels vers {line.ForwardText}"
                : hasDestination ? "Renvoi d'appels" : "Renvoi d'appels (aucun numéro de renvoi)";

            menu.Items.Add(Make("Disponible", "available", "Icon.Available"));
            // The "all" entry always shows the generic do-not-disturb label. A single line gets
            // LineStatus.Label for "dnd" with its own label.
            menu.Items.Add(Make(line.IsAll ? "Ne pas déranger" : LineStatus.Label("dnd", line.DoNotDisturbLabel), "dnd", "Icon.Moon"));
            if (hasDestination)
            {
                menu.Items.Add(Make(forwardHeader, "forward", "Icon.PhoneForwarded"));
            }
            else
            {
                // Pas de numéro de renvoi pour cette ligne : un clic ouvre le réglage de ce numéro.
                var forwardItem = new MenuItem
                {
                    Header = forwardHeader,
                    Icon = FindResource("Icon.PhoneForwarded"),
                    ToolTip = "Indiquer le numéro de renvoi de cette ligne",
                };
                // Forward settings are requested with this line's Id. The popup is closed first.
                forwardItem.Click += (s, a) => { LinesPopup.IsOpen = false; ForwardSettingsRequested?.Invoke(line.Id!); };
                menu.Items.Add(forwardItem);
            }
            // The closed and vacation statuses are offered only when the view model reports a
            // closed message. Otherwise a single item highlighted with the Pro background raises
            // ProRequested.
            if (_viewModel.ClosedMessageAvailable)
            {
                menu.Items.Add(Make("Bureaux fermés", "closed", "Icon.Building"));
                menu.Items.Add(Make("Fermeture exceptionnelle", "vacation", "Icon.Sunglasses"));
            }
            else
            {
                // Sans message de fermeture disponible, l'entrée renvoie vers les offres Pro.
                var pro = new MenuItem { Header = "Bureaux fermés (AlloDesk Pro)", Icon = FindResource("Icon.Building"), Background = Palette.ProSoft };
                pro.Click += (s, a) => { ProRequested?.Invoke(); };
                menu.Items.Add(pro);
            }
            // The menu is created on every click and is not attached to the button, so it reflects
            // the line's current status and forward number each time it opens.
            menu.IsOpen = true;
        }

        /// <summary>
        /// The lines popup is closed before the disconnect request is raised.
        /// </summary>
        private void OnDisconnectClick(object s, RoutedEventArgs e)
        { LinesPopup.IsOpen = false; DisconnectRequested?.Invoke(); }

        public event Action? SettingsRequested;
        public event Action? AboutRequested;
        public event Action? BugReportRequested;

        /// <summary>
        /// Carries the Id of the line whose forward number needs to be set.
        /// </summary>
        public event Action<string>? ForwardSettingsRequested;
        public event Action? HelpRequested;
        public event Action<string>? AddContactRequested;   // numéro prérempli
        public event Action<CallRecord>? NoteRequested;     // note sur l'appel d'une ligne de l'historique
        public event Action<string, string?>? BlockRequested;   // blocage d'un numéro depuis l'historique
        public event Action? HiddenToTray;                  // fermeture refusée : l'application passe en barre d'état
        /// <summary>
        /// While false, OnClosing cancels the close and hides the window instead.
        /// </summary>
        public bool AllowClose { get; set; }                // posé par l'application quand elle s'arrête vraiment

        public MainPage CurrentPage { get; private set; } = MainPage.Dial;
        /// <summary>
        /// Raised from ShowPage partway through updating the nav buttons; PageShown is raised once
        /// all of them are set.
        /// </summary>
        public event Action<MainPage>? PageChanged;

        public MainWindow(MainViewModel viewModel)
        {
            // Named elements exist only after InitializeComponent. Checked and TextChanged
            // handlers can fire during it, before _viewModel is assigned, which is why several
            // handlers test for null.
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            // La fenêtre ne doit jamais déborder de la zone de travail de l'écran.
            var area = SystemParameters.WorkArea;
            // The size is clamped to the screen's work area but never below the minimum. Example:
            // height 900 on an 860-pixel work area with MinHeight 600 gives 860. If the minimum
            // exceeds the work area, the minimum wins.
            Height = Math.Max(MinHeight, Math.Min(Height, area.Height));
            Width = Math.Max(MinWidth, Math.Min(Width, area.Width));

            _zeroTimer = new DispatcherTimer { Interval = LongPressDelay };
            // The timer is stopped first so that a single long press types only one "+".
            _zeroTimer.Tick += (s, e) => { _zeroTimer.Stop(); _zeroLongPress = true; Append("+"); };

            // Any call the view model shows brings the dialer page to the front.
            viewModel.CallShown += call => { ShowPage(MainPage.Dial); };

            ShowPage(MainPage.Dial);
            // Starts on the recent calls tab.
            ShowTab(0);
        }

        public void SetPages(
            UIElement contactsPage,
            UIElement notesPage,
            UIElement historyPage,
            UIElement blockedPage,
            UIElement statsPage,
            UIElement voicemailPage,
            UIElement recordingsPage,
            UIElement timePage,
            UIElement conversationsPage,
            UIElement todoPage)
        {
            // Each page is placed once into its host. ShowPage then only switches host visibility,
            // so every page keeps its state between visits.
            ConversationsHost.Content = conversationsPage;
            TodoHost.Content = todoPage;
            TimeHost.Content = timePage;
            RecordingsHost.Content = recordingsPage;
            ContactsHost.Content = contactsPage;
            NotesHost.Content = notesPage;
            HistoryHost.Content = historyPage;
            BlockedHost.Content = blockedPage;
            StatsHost.Content = statsPage;
            VoicemailHost.Content = voicemailPage;
        }

        public bool IsMenuCompact
        {
            get => (bool)GetValue(IsMenuCompactProperty);
            // The private setter keeps SetMenuCompact as the single place where the flag and the
            // layout change together.
            private set => SetValue(IsMenuCompactProperty, value);
        }
        public event Action<bool>? MenuCompactChanged;

        public void SetMenuCompact(bool compact)
        {
            // The flag is set first, because ApplyCrowns at the end reads IsMenuCompact.
            IsMenuCompact = compact;
            MenuColumn.Width = new GridLength(compact ? MenuCompactWidth : MenuFullWidth);
            // The minimum width follows the menu column. Example: compact gives 1140 − (284 − 118)
            // = 974, and full gives 1140. OnMenuToggleClick relies on this value being lowered
            // before it shrinks the window.
            MinWidth = compact ? WindowMinWidth - (MenuFullWidth - MenuCompactWidth) : WindowMinWidth;
            MenuPanel.Margin = compact ? new Thickness(18, 26, 18, 24) : new Thickness(24, 26, 20, 24);
            LogoRow.Margin = compact ? new Thickness(0) : new Thickness(4, 0, 0, 0);
            LogoImage.Width = LogoImage.Height = compact ? 44 : 56;
            MenuToggle.Width = MenuToggle.Height = compact ? 30.0 : 34.0;
            MenuToggleIcon.Width = MenuToggleIcon.Height = compact ? 19.0 : 21.0;
            MenuToggleIcon.Data = (Geometry)FindResource(compact ? "Icon.PanelClosed" : "Icon.PanelOpen");
            MenuToggle.ToolTip = compact ? "Agrandir le menu" : "Réduire le menu";
            LogoText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;

            // In both modes the toggle stays visible and the separate expand control stays
            // collapsed.
            MenuToggle.Visibility = Visibility.Visible;
            MenuExpand.Visibility = Visibility.Collapsed;

            ProBlock.ApplyTemplate();
            // The Pro text and chevron are changed only when both template parts are found, and
            // the chevron always copies the text's visibility.
            if (ProBlock.Template.FindName("ProText", ProBlock) is FrameworkElement proText
                && ProBlock.Template.FindName("ProChevron", ProBlock) is FrameworkElement proChevron)
            {
                proText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
                proChevron.Visibility = proText.Visibility;
            }

            // In the compact menu, the phone and contacts groups lose their indent, padding and
            // left border, and their fold toggles are hidden.
            PhoneGroupBorder.Margin = compact ? new Thickness(0, 0, 0, 10) : new Thickness(14, 0, 0, 10);
            PhoneGroupBorder.Padding = compact ? new Thickness(0) : new Thickness(8, 0, 0, 0);
            PhoneGroupBorder.BorderThickness = compact ? new Thickness(0) : new Thickness(1, 0, 0, 0);
            PhoneGroupToggle.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            ContactsGroupBorder.Margin = compact ? new Thickness(0, 0, 0, 10) : new Thickness(14, 0, 0, 10);
            ContactsGroupBorder.Padding = compact ? new Thickness(0) : new Thickness(8, 0, 0, 0);
            ContactsGroupBorder.BorderThickness = compact ? new Thickness(0) : new Thickness(1, 0, 0, 0);
            ContactsGroupToggle.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;

            // In the compact menu, the voicemail extras move to the top right corner of the icon.
            // The 46-pixel left margin places them there instead of centered at the bottom.
            NavVoicemailExtras.HorizontalAlignment = compact ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Center;
            NavVoicemailExtras.VerticalAlignment = compact ? System.Windows.VerticalAlignment.Top : System.Windows.VerticalAlignment.Bottom;
            NavVoicemailExtras.Margin = compact ? new Thickness(46, 0, 0, 0) : new Thickness(0, 0, 16, 6);

            // The badge shrinks to 17 pixels with a radius of 8.5 (half its height), which keeps
            // it round. At full size the values are 22 and 11.
            NavVoicemailBadge.MinWidth = NavVoicemailBadge.Height = compact ? 17.0 : 22.0;
            NavVoicemailBadge.CornerRadius = new CornerRadius(compact ? 8.5 : 11);
            NavVoicemailBadge.Padding = new Thickness(compact ? 4 : 6, 0, compact ? 4 : 6, 0);
            NavVoicemailBadgeText.FontSize = compact ? 10.5 : 12;

            // La pastille des rappels au même endroit mais en petit, dans la barre pliée.
            NavTodoBadge.HorizontalAlignment = compact ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Center;
            NavTodoBadge.VerticalAlignment = compact ? System.Windows.VerticalAlignment.Top : System.Windows.VerticalAlignment.Bottom;
            NavTodoBadge.Margin = compact ? new Thickness(46, 0, 0, 0) : new Thickness(0, 0, 16, 6);
            NavTodoBadge.MinWidth = NavTodoBadge.Height = compact ? 17.0 : 22.0;
            NavTodoBadge.CornerRadius = new CornerRadius(compact ? 8.5 : 11);
            NavTodoBadge.Padding = new Thickness(compact ? 4 : 6, 0, compact ? 4 : 6, 0);
            NavTodoBadgeText.FontSize = compact ? 10.5 : 12;

            NavVoicemailCrown.Margin = new Thickness(compact ? 0.0 : 8.0, 0, 0, 0);
            // Crown visibility depends on the menu mode, so it is reapplied after every mode
            // change.
            ApplyCrowns();
        }

        private void OnMenuToggleClick(object sender, RoutedEventArgs e)
        {
            // The new mode is the opposite of the current one, and the width change is the
            // 166-pixel difference between the two menu widths.
            bool compact = !IsMenuCompact;
            double delta = MenuFullWidth - MenuCompactWidth;
            // The window is resized only in the Normal state. A maximized window keeps its size,
            // and only the inner column changes.
            if (WindowState == WindowState.Normal)
            {
                var area = SystemParameters.WorkArea;
                if (!compact)
                {
                    // On expanding, the width grows before the layout changes, capped to the work
                    // area. If the window would pass the right edge, it is shifted left. Example:
                    // Left 900, Width 1000 on a 0–1920 area gives a new width of 1166; 900 + 1166
                    // > 1920, so Left becomes max(0, 1920 − 1166) = 754.
                    double newWidth = Math.Min(Width + delta, area.Width);
                    if (Left + newWidth > area.Right)
                    {
                        Left = Math.Max(area.Left, area.Right - newWidth);
                    }
                    Width = newWidth;
                }
            }

            // On compacting, the layout changes before the shrink so that MinWidth has already
            // dropped to 974. Otherwise Max(MinWidth, …) below would keep 1140 and block the
            // shrink.
            SetMenuCompact(compact);

            if (WindowState == WindowState.Normal && compact)
            {
                // Example: 1140 − 166 = 974, which equals the new minimum. A window already
                // narrower is not shrunk below 974.
                Width = Math.Max(MinWidth, Width - delta);
            }
            // Subscribers receive the final mode after both the layout and the width have been
            // applied.
            MenuCompactChanged?.Invoke(IsMenuCompact);
        }

        private void ApplyCrowns()
        {
            // The crowns appear only when Pro is locked and the menu is at full width. The compact
            // menu never shows them.
            Visibility v = _proLocked && !IsMenuCompact ? Visibility.Visible : Visibility.Collapsed;
            NavStatsCrown.Visibility = v;
            NavTimeCrown.Visibility = v;
            NavVoicemailCrown.Visibility = v;
            NavRecordingsCrown.Visibility = v;
            NavConversationsCrown.Visibility = v;
        }

        /// <summary>Sans licence Pro, les couronnes marquent les pages Pro ; en bêta, le slogan l'annonce.</summary>
        public void SetProLocked(bool locked, bool beta = false)
        {
            _proLocked = locked;
            LogoCrown.Visibility = Visibility.Collapsed;      // la couronne du logo reste masquée
            Tagline.Text = beta ? "BETA" : "Votre téléphonie, simplifiée";
            Tagline.FontWeight = beta ? FontWeights.Bold : FontWeights.Normal;
            Tagline.SetResourceReference(TextBlock.ForegroundProperty, beta ? "AccentBrush" : "MutedBrush");
            // The Pro version badge is shown only when the license is not locked and the beta
            // tagline is not shown.
            ProVersionBadge.Visibility = locked || beta ? Visibility.Collapsed : Visibility.Visible;
            ApplyCrowns();
        }

        // La page Conversations est optionnelle : masquée alors qu'elle est affichée, on revient au clavier.
        public void SetConversations(bool enabled)
        {
            NavConversationsRow.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            // Hiding the entry while its page is showing sends the user back to the dialer, so
            // that no visible page is left without a menu entry.
            if (!enabled && CurrentPage == MainPage.Conversations)
            {
                ShowPage(MainPage.Dial);
            }
        }

        /// <summary>Clic sur le logo : retour au clavier, sauf si un bouton du bloc a reçu le clic.</summary>
        private void OnLogoClick(object sender, MouseButtonEventArgs e)
        {
            // A click that lands inside a button in the logo block is left to that button. Any
            // other click returns to the dialer.
            if (e.OriginalSource is DependencyObject src && FindAncestor<Button>(src) != null)
            {
                return;
            }
            ShowPage(MainPage.Dial);
        }

        private static T? FindAncestor<T>(DependencyObject? node) where T : DependencyObject
        {
            while (node != null)
            {
                if (node is T match)
                {
                    return match;
                }
                // Visual nodes are walked through the visual tree. Other nodes, such as text
                // content elements, have no visual parent, so their logical parent is used. The
                // walk ends at the root with null.
                node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
            }
            return null;
        }

        // Clic sur « Téléphone » : le groupe se déplie s'il était replié, ou bascule si la page était déjà affichée.
        private void OnDialMouseDown(object sender, MouseButtonEventArgs e)
        {
            _dialWasCurrent = CurrentPage == MainPage.Dial;
        }

        private void OnDialClick(object sender, RoutedEventArgs e)
        {
            // Example: with the group open on the Contacts page, clicking Phone only switches the
            // page, because the page was not Dial. A second click on Phone, now already showing,
            // folds the group. While the group is folded, any click unfolds it.
            if (!_phoneGroupOpen || _dialWasCurrent)
            {
                OnPhoneGroupToggleClick(sender, e);
            }
        }

        private void OnContactsMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Either of the two pages in the contacts group counts as already showing.
            _contactsWasCurrent = CurrentPage == MainPage.Contacts || CurrentPage == MainPage.Companies;
        }

        // Clic sur « Contacts » : le groupe se déplie s'il était replié, ou bascule si la page était déjà affichée.
        private void OnContactsNavClick(object sender, RoutedEventArgs e)
        {
            // Follows the same rule as OnDialClick: unfold when folded, and toggle when one of the
            // group's pages was already showing.
            if (!_contactsGroupOpen || _contactsWasCurrent)
            {
                OnContactsGroupToggleClick(sender, e);
            }
        }

        private void OnContactsGroupToggleClick(object sender, RoutedEventArgs e)
        {
            // The open state, the group's visibility, the chevron icon and the tooltip are always
            // changed together.
            _contactsGroupOpen = !_contactsGroupOpen;
            ContactsGroup.Visibility = _contactsGroupOpen ? Visibility.Visible : Visibility.Collapsed;
            ContactsGroupChevron.Data = (Geometry)FindResource(_contactsGroupOpen ? "Icon.ChevronUp" : "Icon.ChevronDown");
            ContactsGroupToggle.ToolTip = _contactsGroupOpen ? "Replier" : "Déplier";
        }

        public event Action? ReconnectRequested;
        public event Action? DisconnectRequested;

        /// <summary>
        /// Both groups start unfolded, matching the chevron-up icon used when a group is open.
        /// </summary>
        private bool _phoneGroupOpen = true;
        private bool _contactsGroupOpen = true;

        private void OnPhoneGroupToggleClick(object sender, RoutedEventArgs e)
        {
            _phoneGroupOpen = !_phoneGroupOpen;
            PhoneGroup.Visibility = _phoneGroupOpen ? Visibility.Visible : Visibility.Collapsed;
            PhoneGroupChevron.Data = (Geometry)FindResource(_phoneGroupOpen ? "Icon.ChevronUp" : "Icon.ChevronDown");
            PhoneGroupToggle.ToolTip = _phoneGroupOpen ? "Replier" : "Déplier";
        }

        // Messagerie vocale, enregistrements et conversations sont optionnels : une page masquée renvoie au clavier.
        public void SetMenuPages(bool voicemail, bool recordings, bool conversations)
        {
            NavVoicemailRow.Visibility = voicemail ? Visibility.Visible : Visibility.Collapsed;
            NavRecordingsRow.Visibility = recordings ? Visibility.Visible : Visibility.Collapsed;
            NavConversationsRow.Visibility = conversations ? Visibility.Visible : Visibility.Collapsed;
            // If the page currently showing has just lost its menu entry, the dialer is shown
            // instead. Entries that stay enabled do not change the page.
            if (!voicemail && CurrentPage == MainPage.Voicemail
                || !recordings && CurrentPage == MainPage.Recordings
                || !conversations && CurrentPage == MainPage.Conversations)
            {
                ShowPage(MainPage.Dial);
            }
        }

        /// <summary>Suivi du temps : entrée masquée si la fonction est désactivée.</summary>
        public void SetTimeTracking(bool enabled)
        {
            NavTimeRow.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            if (!enabled && CurrentPage == MainPage.Time)
            {
                ShowPage(MainPage.Dial);
            }
        }

        /// <summary>Pastille de l'entrée Rappels : le nombre d'échéances arrivées, masquée à zéro.</summary>
        public void SetTodoBadge(int count)
        {
            NavTodoBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Example: 0 or a negative count hides the badge; 7 shows "7"; 150 shows "99+". The
            // text is updated even when the badge is hidden.
            NavTodoBadgeText.Text = count > 99 ? "99+" : count.ToString();
        }

        /// <summary>Pastille de la messagerie vocale : le nombre de messages, masquée à zéro.</summary>
        public void SetVoicemailBadge(int count)
        {
            NavVoicemailBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            NavVoicemailBadgeText.Text = count > 99 ? "99+" : count.ToString();
        }

        public void ShowPage(MainPage page)
        {
            // CurrentPage is updated first so that handlers reacting to the checked-state changes
            // below see the new page.
            CurrentPage = page;
            PageDial.Visibility = page == MainPage.Dial ? Visibility.Visible : Visibility.Collapsed;
            // Contacts and Companies share one host; only the nav buttons tell them apart.
            ContactsHost.Visibility = page == MainPage.Contacts || page == MainPage.Companies ? Visibility.Visible : Visibility.Collapsed;
            NotesHost.Visibility = page == MainPage.Notes ? Visibility.Visible : Visibility.Collapsed;
            TodoHost.Visibility = page == MainPage.Todo ? Visibility.Visible : Visibility.Collapsed;
            HistoryHost.Visibility = page == MainPage.History ? Visibility.Visible : Visibility.Collapsed;
            BlockedHost.Visibility = page == MainPage.Blocked ? Visibility.Visible : Visibility.Collapsed;
            StatsHost.Visibility = page == MainPage.Stats ? Visibility.Visible : Visibility.Collapsed;
            TimeHost.Visibility = page == MainPage.Time ? Visibility.Visible : Visibility.Collapsed;
            VoicemailHost.Visibility = page == MainPage.Voicemail ? Visibility.Visible : Visibility.Collapsed;
            RecordingsHost.Visibility = page == MainPage.Recordings ? Visibility.Visible : Visibility.Collapsed;
            ConversationsHost.Visibility = page == MainPage.Conversations ? Visibility.Visible : Visibility.Collapsed;

            NavDial.IsChecked = page == MainPage.Dial;
            // This parent entry is never shown as checked. The People and Companies entries below
            // carry the selection.
            NavContacts.IsChecked = false;
            NavPeople.IsChecked = page == MainPage.Contacts;
            NavCompanies.IsChecked = page == MainPage.Companies;
            // Handlers of PageChanged run while the later nav buttons still show their previous
            // checked state.
            PageChanged?.Invoke(page);
            NavNotes.IsChecked = page == MainPage.Notes;
            NavTodo.IsChecked = page == MainPage.Todo;
            NavHistory.IsChecked = page == MainPage.History;
            NavBlocked.IsChecked = page == MainPage.Blocked;
            NavStats.IsChecked = page == MainPage.Stats;
            NavTime.IsChecked = page == MainPage.Time;
            NavVoicemail.IsChecked = page == MainPage.Voicemail;
            NavRecordings.IsChecked = page == MainPage.Recordings;
            NavConversations.IsChecked = page == MainPage.Conversations;

            // Raised after every host and nav button matches the page.
            PageShown?.Invoke(page);
        }

        public event Action<MainPage>? PageShown;

        private void ShowTab(int index)
        {
            // The tab index is stored even when the panels do not exist yet, because
            // OnListScrollChanged reads it.
            _listTab = index;
            if (RecentPanel == null) return; // appelé depuis InitializeComponent, avant le parsing XAML
            RecentPanel.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
            FavoritesPanel.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
            ContactsPanel.Visibility = index == 2 ? Visibility.Visible : Visibility.Collapsed;
            ChipRow.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Each tab switch starts the list at the top.
            ListScroll.ScrollToTop();
        }

        private void OnTabChecked(object sender, RoutedEventArgs e)
        {
            // The tab index comes from the radio button's Tag as text. A missing or non-numeric
            // Tag is ignored.
            if (sender is RadioButton rb && rb.Tag is string tag && int.TryParse(tag, out int index))
            {
                ShowTab(index);
            }
        }

        private void OnFilterChecked(object sender, RoutedEventArgs e)
        {
            // The filter name is read from the radio button's Tag, and a Tag that names no
            // RecentFilter value is ignored. _viewModel and ListScroll can be null while
            // InitializeComponent raises Checked for the initially selected filter.
            if (_viewModel != null && sender is RadioButton rb && rb.Tag is string tag
                && Enum.TryParse(tag, out RecentFilter filter))
            {
                _viewModel.Filter = filter;
                ListScroll?.ScrollToTop();
            }
        }

        private void OnListScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Nothing is loaded when the content fits without scrolling, or while the bottom is
            // more than 240 pixels away. Example: extent 1000, viewport 400 and offset 360 give
            // 760, which reaches 1000 − 240 = 760, so more rows are loaded.
            if (e.ExtentHeight <= e.ViewportHeight || e.VerticalOffset + e.ViewportHeight < e.ExtentHeight - LoadMoreThreshold)
            {
                return;
            }
            // Only the recent (0) and contacts (2) tabs load more rows. The favorites tab never
            // does.
            if (_listTab == 0) _viewModel.LoadMoreRecent();
            else if (_listTab == 2) _viewModel.LoadMoreContacts();
        }

        /// <summary>« Voir tout » : menu vers l'historique ou les contacts.</summary>
        private void OnSeeAllClick(object sender, RoutedEventArgs e)
        {
            if (SeeAllButton.ContextMenu != null)
            {
                SeeAllButton.ContextMenu.PlacementTarget = SeeAllButton;
                SeeAllButton.ContextMenu.Placement = PlacementMode.Bottom;
                SeeAllButton.ContextMenu.IsOpen = true;
            }
        }

        private void OnToggleKeypadClick(object sender, RoutedEventArgs e)
        {
            // Toggles the keypad between Visible and Collapsed. Any other value, such as Hidden,
            // becomes Visible.
            Keypad.Visibility = Keypad.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        public event Action<string>? SearchChanged;

        /// <summary>
        /// Trimmed, so leading and trailing spaces never reach searches.
        /// </summary>
        public string SearchQuery => HeaderSearch.Text.Trim();

        public void SetSearchText(string text)
        {
            HeaderSearch.Text = text;
            HeaderSearch.Focus();
            // The caret is placed after the inserted text so that the user can keep typing.
            HeaderSearch.CaretIndex = text.Length;
        }

        private void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            // Typing a non-blank search on the dialer page switches the list to the contacts tab.
            // Checking it raises that radio button's own Checked handler. Blank text leaves the
            // tab as it is.
            if (HeaderSearch.Text.Trim().Length > 0 && CurrentPage == MainPage.Dial && TabContacts.IsChecked != true)
            {
                TabContacts.IsChecked = true;
            }
            SearchChanged?.Invoke(HeaderSearch.Text.Trim());
        }

        private void OnSearchKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape clears the search on both the view model and the text box, then returns
                // to the dial field.
                _viewModel.SearchText = "";
                HeaderSearch.Text = "";
                FocusDialField();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Enter copies a number into the dial field only when the view model returns a
                // single result. The key is marked handled either way.
                Contact? only = _viewModel.SingleSearchResult;
                if (only != null)
                {
                    _viewModel.DialNumber = only.Number;
                    FocusDialField();
                }
                e.Handled = true;
            }
        }

        private void OnFavoriteRowClick(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is Contact contact)
            {
                // Clicking a favorite row only fills the dial field; the call button beside it
                // dials at once.
                _viewModel.DialNumber = contact.Number;
                FocusDialField();
            }
        }

        private void OnFavoriteCallClick(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is Contact contact)
            {
                _viewModel.Dial(contact.Number);
            }
        }

        public void FocusDialField()
        {
            // Switches to the dialer page first if needed, because DialBox lives on that page.
            if (CurrentPage != MainPage.Dial)
            {
                ShowPage(MainPage.Dial);
            }
            DialScroll.ScrollToTop();
            DialBox.Focus();
            DialBox.CaretIndex = DialBox.Text.Length;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!AllowClose)
            {
                // Fermer la fenêtre ne quitte pas l'application : elle reste dans la barre d'état.
                e.Cancel = true;
                // e.Cancel is already set when base.OnClosing runs, so other Closing handlers see
                // the close as cancelled.
                Hide();
                HiddenToTray?.Invoke();
            }
            base.OnClosing(e);
        }

        public void ShowAndActivate()
        {
            Show();
            // A minimized window is restored before Activate so that it actually comes to the
            // front.
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }

        public void RequestAddContact(string number)
        {
            AddContactRequested?.Invoke(number);
        }

        public event Action<string>? AddCompanyRequested;
        public event Action<CallRecord>? AnalyzeRequested;

        private void OnRecentAnalyzeClick(object sender, RoutedEventArgs e)
        {
            CallRecord? record = RecordOf(sender);
            if (record != null)
            {
                AnalyzeRequested?.Invoke(record);
            }
        }

        private void OnRecentAddCompanyClick(object sender, RoutedEventArgs e)
        {
            CallRecord? record = RecordOf(sender);
            // Like callback, add contact and block, this action is offered only for records that
            // can be called back. Analysis, notes and copying accept any record.
            if (record != null && record.CanCallBack)
            {
                AddCompanyRequested?.Invoke(record.CallerNumber);
            }
        }

        private void Append(string text)
        {
            // The digit is appended to the view model's number rather than inserted at the caret,
            // so typing from the keypad always adds at the end.
            _viewModel.DialNumber += text;
            DialBox.Focus();
            DialBox.CaretIndex = DialBox.Text.Length;
        }

        // === Clavier =================================================

        private void OnKeyClick(object sender, RoutedEventArgs e)
        {
            // Each key's text is the character it types. A button whose content is not a string
            // types nothing.
            if (sender is Button button && button.Content is string content)
            {
                Append(content);
            }
        }

        private void OnZeroDown(object sender, MouseButtonEventArgs e)
        {
            _zeroLongPress = false;
            // Stop before Start restarts the full 600 ms delay on each new press.
            _zeroTimer.Stop();
            _zeroTimer.Start();
        }

        private void OnZeroUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing before the delay stops the timer, so no "+" is typed. The click that
            // follows types "0".
            _zeroTimer.Stop();
        }

        private void OnZeroClick(object sender, RoutedEventArgs e)
        {
            _zeroTimer.Stop();
            // After a long press, "+" has already been typed by the timer, so this click only
            // clears the flag.
            if (_zeroLongPress)
            {
                _zeroLongPress = false;
                return;
            }
            Append("0");
        }

        private void OnBackspaceClick(object sender, RoutedEventArgs e)
        {
            string text = _viewModel.DialNumber;
            // An empty number is left as it is. The field is refocused in either case.
            if (text.Length > 0)
            {
                _viewModel.DialNumber = text.Substring(0, text.Length - 1);
            }
            DialBox.Focus();
            DialBox.CaretIndex = DialBox.Text.Length;
        }

        // === Autocomplétion numéro + nom ============================

        private void OnDialTextChanged(object sender, TextChangedEventArgs e)
        {
            // SuggestionList is still null when DialBox raises TextChanged during
            // InitializeComponent.
            if (SuggestionList == null)
            {
                return;
            }
            if (_choosingSuggestion)
            {
                SuggestionList.Visibility = Visibility.Collapsed;
                return;
            }
            string text = DialBox.Text.Trim();
            bool isAlpha = false;
            // Any letter marks the text as a name search.
            foreach (char c in text)
            {
                if (char.IsLetter(c))
                {
                    isAlpha = true;
                    break;
                }
            }
            // A search runs for any text containing a letter, or for at least 3 characters.
            // Example: "06" shows nothing, while "061" and "Ma" are searched. The list is shown
            // only when a match is found.
            var matches = (isAlpha || text.Length >= 3)
                ? ContactDirectory.Search(text, 6)
                : new List<Contact>();
            SuggestionList.ItemsSource = matches;
            SuggestionList.Visibility = matches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnSuggestionSelected(object sender, SelectionChangedEventArgs e)
        {
            if (SuggestionList.SelectedItem is Contact contact)
            {
                // The flag wraps the assignment so that the text change it triggers hides the list
                // instead of searching again. It is cleared right after.
                _choosingSuggestion = true;
                _viewModel.DialNumber = contact.Number;
                _choosingSuggestion = false;
                SuggestionList.Visibility = Visibility.Collapsed;
                DialBox.Focus();
                DialBox.CaretIndex = DialBox.Text.Length;
            }
        }

        private void OnAddContactClick(object sender, RoutedEventArgs e)
        {
            string number = _viewModel.DialNumber.Trim();
            // The number is prefilled only when PhoneNumberFormatter accepts it as dialable.
            // Otherwise the form opens with an empty number.
            bool isNumber = PhoneNumberFormatter.ToDialString(number, out _) != null;
            AddContactRequested?.Invoke(isNumber ? number : "");
        }

        // === Listes : clic = rappeler, menu latéral =================

        private static CallRecord? RecordOf(object sender)
        {
            // A row's DataContext is its CallRecord. The result is null for any other sender or
            // data.
            return (sender as FrameworkElement)?.DataContext as CallRecord;
        }

        private void OnRecentRowClick(object sender, MouseButtonEventArgs e)
        {
            CallRecord? record = RecordOf(sender);
            // A click on a row only fills the dial field; the callback menu item dials at once.
            if (record != null && record.CanCallBack)
            {
                _viewModel.DialNumber = record.CallerNumber;
                FocusDialField();
            }
        }

        private void OnRecentMenuClick(object sender, RoutedEventArgs e)
        {
            // The row's menu opens under its button, and only when a context menu is attached.
            if (sender is Button button && button.ContextMenu != null)
            {
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
            }
        }

        private void OnRecentCallBackClick(object sender, RoutedEventArgs e)
        {
            CallRecord? record = RecordOf(sender);
            if (record != null && record.CanCallBack)
            {
                _viewModel.Dial(record.CallerNumber);
            }
        }

        private void OnRecentAddContactClick(object sender, RoutedEventArgs e)
        {
            CallRecord? record = RecordOf(sender);
            if (record != null && record.CanCallBack)
            {
                AddContactRequested?.Invoke(record.CallerNumber);
            }
        }

        private void OnRecentNoteClick(object sender, RoutedEventArgs e)
        {
            CallRecord? record = RecordOf(sender);
            if (record != null)
            {
                NoteRequested?.Invoke(record);
            }
        }

        private void OnRecentBlockClick(object sender, RoutedEventArgs e)
        {
            CallRecord? record = RecordOf(sender);
            if (record != null && record.CanCallBack)
            {
                // The name passed along is the contact name when it is not empty, and otherwise
                // the caller name from the call.
                BlockRequested?.Invoke(record.CallerNumber, record.ContactName.Length > 0 ? record.ContactName : record.CallerName);
            }
        }

        private void OnRecentCopyClick(object sender, RoutedEventArgs e)
        {
            CallRecord? record = RecordOf(sender);
            if (record != null)
            {
                // Clipboard.SetText can throw when another process holds the clipboard. The
                // failure is ignored, and the copy simply does not happen.
                try { Clipboard.SetText(record.NumberText); } catch { }
            }
        }

        // === Barre latérale ==========================================

        private void OnNavChecked(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null) return; // appelé depuis InitializeComponent, avant le parsing XAML
            // Each branch calls ShowPage only when the page is not already showing, so re-checking
            // the current entry, including the one ShowPage just checked, does nothing. Both the
            // parent Contacts entry and People lead to the Contacts page.
            if ((sender == NavContacts || sender == NavPeople) && CurrentPage != MainPage.Contacts)
            {
                ShowPage(MainPage.Contacts);
            }
            else if (sender == NavCompanies && CurrentPage != MainPage.Companies)
            {
                ShowPage(MainPage.Companies);
            }
            else if (sender == NavNotes && CurrentPage != MainPage.Notes)
            {
                ShowPage(MainPage.Notes);
            }
            else if (sender == NavTodo && CurrentPage != MainPage.Todo)
            {
                ShowPage(MainPage.Todo);
            }
            else if (sender == NavHistory && CurrentPage != MainPage.History)
            {
                ShowPage(MainPage.History);
            }
            else if (sender == NavBlocked && CurrentPage != MainPage.Blocked)
            {
                ShowPage(MainPage.Blocked);
            }
            else if (sender == NavVoicemail && CurrentPage != MainPage.Voicemail)
            {
                ShowPage(MainPage.Voicemail);
            }
            else if (sender == NavRecordings && CurrentPage != MainPage.Recordings)
            {
                ShowPage(MainPage.Recordings);
            }
            else if (sender == NavConversations && CurrentPage != MainPage.Conversations)
            {
                ShowPage(MainPage.Conversations);
            }
            else if (sender == NavStats && CurrentPage != MainPage.Stats)
            {
                ShowPage(MainPage.Stats);
            }
            else if (sender == NavTime && CurrentPage != MainPage.Time)
            {
                ShowPage(MainPage.Time);
            }
            else if (sender == NavDial && CurrentPage != MainPage.Dial)
            {
                ShowPage(MainPage.Dial);
                // ShowPage has already switched the page, so FocusDialField only scrolls to the
                // top and focuses the dial field.
                FocusDialField();
            }
        }

        private void OnContactsClick(object sender, RoutedEventArgs e)
        {
            // Unlike the nav handler, this always calls ShowPage, even when Contacts is already
            // showing.
            ShowPage(MainPage.Contacts);
        }

        private void OnHelpClick(object sender, RoutedEventArgs e)
        {
            HelpRequested?.Invoke();
        }

        private void OnAboutClick(object sender, RoutedEventArgs e)
        {
            AboutRequested?.Invoke();
        }

        private void OnBugReportClick(object sender, RoutedEventArgs e)
        {
            BugReportRequested?.Invoke();
        }

        private void OnHistoryClick(object sender, RoutedEventArgs e)
        {
            ShowPage(MainPage.History);
        }

        private void OnSettingsClick(object sender, RoutedEventArgs e)
        {
            SettingsRequested?.Invoke();
        }
    }
}
