using System.Windows.Media;

namespace TelephoneSip.UI;

/// <summary>
/// Couleurs de l'interface AlloDesk. Bleu outremer pour la marque,
/// le vert reprend l'idée du bouton de décroché.
/// </summary>
public static class Palette
{
    /// <summary>
    /// Frozen brushes cannot be changed and can be shared across threads, which suits static shared
    /// instances.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// All brushes are created once when the class is first used and are shared by every window.
    /// Soft and Disc variants are light backgrounds that go with the matching strong colour.
    /// </summary>
    public static readonly Brush Ink      = Frozen(17, 24, 39);     // texte principal
    public static readonly Brush Muted    = Frozen(107, 114, 128);  // texte secondaire
    public static readonly Brush Accent   = Frozen(16, 54, 198);    // bleu AlloDesk (proche #1036C6)
    public static readonly Brush AccentSoft = Frozen(232, 239, 255);
    public static readonly Brush Green    = Frozen(30, 158, 90);    // appel en cours
    public static readonly Brush GreenSoft = Frozen(228, 246, 235);
    public static readonly Brush Amber    = Frozen(217, 130, 43);
    public static readonly Brush AmberSoft = Frozen(253, 241, 224);
    public static readonly Brush ProSoft   = Frozen(247, 204, 85);
    public static readonly Brush Red      = Frozen(229, 72, 77);    // raccrocher
    public static readonly Brush RedSoft  = Frozen(253, 236, 236);
    public static readonly Brush Grey     = Frozen(138, 148, 166);
    public static readonly Brush GreySoft = Frozen(238, 241, 246);
    public static readonly Brush GreenDisc = Frozen(198, 235, 213);
    public static readonly Brush AmberDisc = Frozen(248, 223, 190);
}
