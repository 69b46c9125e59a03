/*
 * Defines a small icon control whose geometry, stroke thickness and fill are dependency properties
 * that redraw on change, while its visuals come from a default style keyed on the control's type.
 * The static constructor sets a 20 by 20 default size and keeps the icon out of focus and tab
 * navigation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelephoneSip.UI;

/// <summary>
/// Petite icône vectorielle : géométrie, épaisseur de trait et remplissage ;
/// l'apparence vient du style par défaut du contrôle.
/// </summary>
public sealed class IconView : Control
{
    /// <summary>
    /// AffectsRender makes a change redraw the icon.
    /// </summary>
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(Geometry), typeof(IconView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Defaults to a stroke of 2 when nothing sets it.
    /// </summary>
    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(IconView),
            new FrameworkPropertyMetadata(2.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(IconView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    static IconView()
    {
        // Points the default style key at this type so the theme style keyed on IconView applies.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(IconView),
            new FrameworkPropertyMetadata(typeof(IconView)));
        WidthProperty.OverrideMetadata(typeof(IconView), new FrameworkPropertyMetadata(20.0));
        HeightProperty.OverrideMetadata(typeof(IconView), new FrameworkPropertyMetadata(20.0));
        FocusableProperty.OverrideMetadata(typeof(IconView), new FrameworkPropertyMetadata(false));
        IsTabStopProperty.OverrideMetadata(typeof(IconView), new FrameworkPropertyMetadata(false));
    }

    public Geometry? Data
    {
        get => (Geometry?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public Brush? Fill
    {
        get => (Brush?)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    /// <summary>Côté de l'icône : fixe à la fois la largeur et la hauteur.</summary>
    public double Size
    {
        // Reading returns Width only, so after separate Width and Height values Size does not
        // reflect Height.
        get => Width;
        set { Width = value; Height = value; }
    }
}
