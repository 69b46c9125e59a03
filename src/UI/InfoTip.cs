/*
 * InfoTip is a 22-pixel round button with an info icon that shows its Text in two ways: as a
 * tooltip on hover and as a popup that each click opens or closes. The constructor builds the
 * icon, the code-built template and the popup once. Each change of Text goes through
 * OnTextChanged, which copies the text into the popup's TextBlock and attaches a new tooltip. The
 * tooltip and the popup share the dark brush, 12-pixel corners, padding, 380-pixel width and 13.5
 * font size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace TelephoneSip.UI;

/// <summary>
/// Symbole d'information affichant un texte d'aide au survol ou au clic.
/// </summary>
public sealed class InfoTip : Button
{
    /// <summary>
    /// WPF calls OnTextChanged only when the value moves away from the default "", so an InfoTip
    /// whose Text is never set has no tooltip and an empty popup.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(InfoTip),
            new PropertyMetadata("", OnTextChanged));

    /// <summary>
    /// Built in the constructor, so OnTextChanged can always write to these fields: XAML sets Text
    /// only after the instance exists.
    /// </summary>
    private readonly Popup _popup;
    private readonly TextBlock _popupText;
    /// <summary>
    /// Static, so every InfoTip shares one brush for its tooltip and popup backgrounds.
    /// </summary>
    private static readonly SolidColorBrush DarkBrush =
        new(Color.FromRgb(28, 31, 38));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public InfoTip()
    {
        Width = 22;
        Height = 22;
        Margin = new Thickness(8, 0, 0, 0);
        VerticalAlignment = VerticalAlignment.Center;
        Padding = new Thickness(0);
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
        Cursor = Cursors.Hand;
        // With both off, the keyboard never reaches the button; it can only be hovered or clicked
        // with the mouse.
        Focusable = false;
        IsTabStop = false;

        // Survol : info-bulle, affichée vite et longtemps.
        ToolTipService.SetInitialShowDelay(this, 200);
        // Tooltip appears after 200 ms and stays up to 30 000 ms, that is 30 seconds.
        ToolTipService.SetShowDuration(this, 30000);

        var content = new IconView { Width = 18, Height = 18, StrokeThickness = 1.8 };
        // Resource references are resolved when they are used, so the icon and its colour follow
        // any later change to those resources.
        content.SetResourceReference(IconView.DataProperty, "Icon.Info");
        content.SetResourceReference(Control.ForegroundProperty, "InkBrush");
        Content = content;

        // Template : cercle transparent, teinté au survol.
        Template = BuildTemplate();

        // Popup au clic.
        _popupText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13.5,
            MaxWidth = 380,
            Foreground = Brushes.White
        };
        var popupBorder = new Border
        {
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(12),
            Background = DarkBrush,
            Child = _popupText
        };
        // StaysOpen false closes the popup on a click elsewhere; AllowsTransparency lets the area
        // outside the rounded corners stay see-through.
        _popup = new Popup
        {
            Child = popupBorder,
            PlacementTarget = this,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            HorizontalOffset = -8,
            VerticalOffset = 4
        };

        Click += (_, _) => _popup.IsOpen = !_popup.IsOpen;
    }

    /// <summary>
    /// Construit un ToolTip brandé : même fond foncé, mêmes coins 12 px que la
    /// popup au clic — l'info-bulle native de Windows jurait avec le reste.
    /// </summary>
    private static ToolTip DarkToolTip(string text)
    {
        var tip = new ToolTip
        {
            Content = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 380,
                FontSize = 13.5,
                Foreground = Brushes.White
            },
            Background = DarkBrush,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(14, 10, 14, 10),
            HasDropShadow = true
        };

        // Replaces the tooltip's default chrome so the 12-pixel corners show; inside a
        // ControlTemplate, the ContentPresenter picks up the tooltip's Content by default.
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, DarkBrush);
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        border.SetValue(Border.PaddingProperty, new Thickness(14, 10, 14, 10));
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));

        tip.Template = new ControlTemplate(typeof(ToolTip)) { VisualTree = border };
        return tip;
    }

    /// <summary>
    /// Template : cercle transparent, teinté de bleu au survol.
    /// </summary>
    private static ControlTemplate BuildTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        // The name lets the hover setter below target this Border through "Bd".
        border.Name = "Bd";
        // A radius of 11 on a 22 by 22 button makes the border a full circle.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(11));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);

        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };

        // Trigger hover.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // An alpha of 34 out of 255 gives a blue tint at about 13 % opacity.
        hover.Setters.Add(new Setter(Border.BackgroundProperty,
            new SolidColorBrush(Color.FromArgb(34, 16, 54, 198)), "Bd"));
        template.Triggers.Add(hover);

        return template;
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var tip = (InfoTip)d;
        var value = (string)e.NewValue;
        tip._popupText.Text = value;
        // A new tooltip is built on each change, while the popup's TextBlock is updated in place.
        tip.ToolTip = DarkToolTip(value);
    }
}
