using System;
using System.Windows;
using System.Windows.Media;
using TelephoneSip.Data;

namespace TelephoneSip.UI;

/// <summary>
/// Popup d'appel entrant : chaque appel a la sienne (voir <see cref="IncomingCallPopups"/>),
/// bien visible même quand AlloDesk n'a pas le focus.
/// <para>
/// La même popup sert en seconde ligne (voir <see cref="SetActiveCall"/>) : quand un
/// autre appel est en cours, décrocher le met en attente.
/// </para>
/// </summary>
public partial class IncomingCallWindow : Window
{
    // Couleurs du bandeau : vert pour un appel entrant, ambre pour un second appel
    // pendant qu'on est en ligne.
    private static readonly Brush Amber = Palette.Amber;
    private static readonly Brush AmberSoft = Palette.AmberSoft;
    private static readonly Brush AmberDisc = Palette.AmberDisc;
    private static readonly Brush Green = Palette.Green;
    private static readonly Brush GreenSoft = Palette.GreenSoft;
    private static readonly Brush GreenDisc = Palette.GreenDisc;
    // Hauteurs ajoutées à la popup : le bloc de l'appel en cours (seconde ligne)
    // et la ligne du numéro appelé.
    private const double ActiveCallPanelHeight = 78d;
    private const double CalledNumberLineHeight = 30d;

    private readonly double _baseHeight;
    private readonly CallViewModel _call;
    // Ligne du bouton « Fermer Office », comptée seulement quand il est affiché.
    private const double CloseOfficeHeight = 46d;
    /// <summary>Clic sur « Fermer Office » pour cet appel.</summary>
    public event Action<CallViewModel>? CloseOfficeRequested;

    private void OnCloseOfficeClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Disabled after the first click so one popup sends at most one request.
        CloseOfficeButton.IsEnabled = false;
        CloseOfficeRequested?.Invoke(_call);
    }

    /// <summary>Mode seconde ligne : un autre appel est en cours.</summary>
    private bool _second;
    private double _memoHeight;

    public IncomingCallWindow(CallViewModel call, bool canCloseOffice = false)
    {
        InitializeComponent();
        DataContext = call;
        _call = call;
        CloseOfficeButton.Visibility = canCloseOffice ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // 396 is the height of the plain popup; e.g. with a called number and the Close Office
        // button: 396 + 30 + 46 = 472.
        _baseHeight = 396d
                      + (call.HasCalledNumber ? CalledNumberLineHeight : 0d)
                      + (canCloseOffice ? CloseOfficeHeight : 0d);
        SetActiveCall(null);
    }

    /// <summary>
    /// L'appel en cours, s'il y en a un : la popup passe alors en seconde ligne
    /// (bandeau ambre, appel en cours affiché, décrocher le met en attente) et
    /// grandit d'autant.
    /// </summary>
    public void SetActiveCall(CallViewModel? active)
    {
        var second = active != null;
        var accent = second ? Amber : Green;

        Banner.Background = second ? AmberSoft : GreenSoft;
        BannerDisc.Fill = second ? AmberDisc : GreenDisc;
        BannerGlyph.Foreground = accent;
        BannerText.Foreground = accent;
        BannerText.Text = second ? "DEUXIÈME APPEL ENTRANT" : "APPEL ENTRANT";
        foreach (var child in Wave.Children)
        {
            if (child is System.Windows.Shapes.Rectangle bar)
            {
                bar.Fill = accent;
            }
        }

        ActiveCallPanel.DataContext = active;
        ActiveCallPanel.Visibility = second ? Visibility.Visible : Visibility.Collapsed;
        // active is non-null whenever second is true, so the null-forgiving operator holds here.
        AnswerSubText.Text = second ? $"(mettre {active!.ShortName} en attente)" : "";
        AnswerSubText.Visibility = second ? Visibility.Visible : Visibility.Collapsed;

        _second = second;
        // The memo height is added in both modes, so switching line mode after a memo arrived
        // keeps the memo room.
        Height = (second ? _baseHeight + ActiveCallPanelHeight : _baseHeight) + _memoHeight;
    }

    /// <summary>
    /// Affiche le mémo de l'appelant ; la hauteur tient compte de la seconde ligne,
    /// que le mémo arrive avant ou après elle.
    /// </summary>
    public void SetMemo(CallMemo memo)
    {
        // The callers never pass null, but the check keeps the window's state unchanged if one
        // does.
        if (memo == null)
        {
            return;
        }
        MemoTitle.Text = memo.Title;
        MemoText.Text = memo.Note ?? "";
        MemoText.Visibility = memo.Note == null ? Visibility.Collapsed : Visibility.Visible;
        MemoWhen.Text = memo.LastExchangeText;
        // LastExchangeText is assumed non-null; only its length decides visibility.
        MemoWhen.Visibility = memo.LastExchangeText.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        // An unpinned memo keeps the XAML's default grey background and note icon.
        if (memo.Pinned)
        {
            // Épinglé : couleur d'accent, ambre s'il demande attention.
            var accent = memo.IsAttention ? Amber : Palette.Accent;
            MemoPanel.Background = memo.IsAttention
                ? AmberSoft
                : Palette.AccentSoft;
            MemoIcon.Foreground = accent;
            MemoTitle.Foreground = accent;
            MemoIcon.Data = (System.Windows.Media.Geometry)FindResource(
                memo.IsAttention ? "Icon.Alert" : "Icon.Note");
        }
        MemoPanel.Visibility = Visibility.Visible;

        // Measured at the window width minus the 24-pixel side margins and padding, so text wraps
        // as it will on screen; the extra 12 is the panel's top margin.
        MemoPanel.Measure(new System.Windows.Size(Width - 60d, double.PositiveInfinity));
        _memoHeight = MemoPanel.DesiredSize.Height + 12d;
        Height = (_second ? _baseHeight + ActiveCallPanelHeight : _baseHeight) + _memoHeight;
    }
}
