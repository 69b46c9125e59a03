using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelephoneSip.UI;

/// <summary>
/// The softphone's in-app notification. Kind, icon and actions are given by the caller.
/// </summary>
public partial class NotificationWindow : Window
{
    /// Shows a notification under its icon. The icon is a resource key for the glyph's
    /// geometry. <paramref name="avatar"/>, when present, replaces the icon; otherwise
    /// <paramref name="initials"/>, when present, do.
    public NotificationWindow(string source, string kind, NotificationTone tone, string icon,
        string title, string? detail, string? description, IReadOnlyList<NotificationAction> actions,
        string? initials = null, ImageSource? avatar = null)
    {
        InitializeComponent();

        // An empty source leaves the header as the bare product name, with no dangling separator.
        SourceRun.Text = source.Length == 0 ? "" : " · " + source;
        KindText.Text = kind;
        TitleText.Text = title;
        DetailText.Text = detail ?? "";
        DetailText.Visibility = string.IsNullOrEmpty(detail) ? Visibility.Collapsed : Visibility.Visible;
        if (!string.IsNullOrWhiteSpace(description))
        {
            DescriptionText.Text = description;
            DescriptionText.Visibility = Visibility.Visible;
        }

        // The same tone colours the banner, its disc, the kind label and the content disc.
        var (tint, soft, disc) = Palette(tone);
        Banner.Background = soft;
        BannerDisc.Fill = disc;
        BannerGlyph.Foreground = tint;
        BannerGlyph.Data = (Geometry)FindResource(icon);
        KindText.Foreground = tint;
        ContentDisc.Fill = soft;
        ContentGlyph.Foreground = tint;
        ContentGlyph.Data = (Geometry)FindResource(icon);
        // The photo wins over initials; either one hides the glyph, which otherwise stays visible.
        if (avatar is not null)
        {
            AvatarBrush.ImageSource = avatar;
            AvatarDisc.Visibility = Visibility.Visible;
            ContentGlyph.Visibility = Visibility.Collapsed;
        }
        else if (!string.IsNullOrWhiteSpace(initials))
        {
            InitialsText.Text = initials;
            InitialsText.Foreground = tint;
            InitialsText.Visibility = Visibility.Visible;
            ContentGlyph.Visibility = Visibility.Collapsed;
        }

        // At most three actions are shown; any beyond the third are dropped.
        var shown = actions.Take(3).ToList();
        // With no actions given, a single neutral closing button is added so the notification can
        // still be dismissed.
        if (shown.Count == 0) shown.Add(new NotificationAction("Fermer", "Icon.Close", NotificationTone.Neutral, null, true));
        // One column per button keeps them equal width in the single row.
        Actions.Columns = shown.Count;
        foreach (var action in shown)
        {
            var (actionTint, _, _) = Palette(action.Tone);
            var button = new Button
            {
                Style = (Style)FindResource("BigAction"),
                Content = action.Label,
                Tag = FindResource(action.Icon),
                // A toned action gets a button filled with its colour, while a neutral action
                // keeps the key fill.
                Background = action.Tone == NotificationTone.Neutral ? (Brush)FindResource("KeyBrush") : actionTint,
                Foreground = action.Tone == NotificationTone.Neutral ? (Brush)FindResource("InkBrush") : Brushes.White
            };
            button.Click += (_, _) =>
            {
                // Closing comes before the callback, so an action that opens a new notification
                // does so after this one has left the stack.
                if (action.Closes) Close();
                action.Action?.Invoke();
            };
            Actions.Children.Add(button);
        }
    }

    /// <summary>
    /// Unlisted tones fall back to the accent colours.
    /// </summary>
    private (Brush Tint, Brush Soft, Brush Icon) Palette(NotificationTone tone) => tone switch
    {
        NotificationTone.Green => ((Brush)FindResource("GreenBrush"), (Brush)FindResource("GreenSoftBrush"),
            new SolidColorBrush(Color.FromRgb(198, 235, 213))),
        NotificationTone.Amber => ((Brush)FindResource("AmberBrush"), (Brush)FindResource("AmberSoftBrush"),
            new SolidColorBrush(Color.FromRgb(247, 227, 181))),
        NotificationTone.Red => ((Brush)FindResource("RedBrush"), (Brush)FindResource("RedSoftBrush"),
            new SolidColorBrush(Color.FromRgb(246, 207, 210))),
        NotificationTone.Neutral => ((Brush)FindResource("InkBrush"), (Brush)FindResource("KeyBrush"), (Brush)FindResource("KeyHoverBrush")),
        _ => ((Brush)FindResource("AccentBrush"), (Brush)FindResource("AccentSoftBrush"),
            new SolidColorBrush(Color.FromRgb(214, 224, 250)))
    };

    /// Shows progress on the notification. <paramref name="fraction"/> is the step's progress
    /// (null leaves the bar indeterminate).
    public void SetProgress(string detail, double? fraction)
    {
        DetailText.Text = detail;
        DetailText.Visibility = detail.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        ProgressRow.Visibility = Visibility.Visible;
        if (fraction is { } value)
        {
            ProgressBarControl.IsIndeterminate = false;
            // The bar is clamped to 0–1, but the percentage text is not: 1.25 shows a full bar and
            // "125 %".
            ProgressBarControl.Value = Math.Clamp(value, 0, 1);
            ProgressText.Text = Math.Round(value * 100) + " %";
        }
        else
        {
            ProgressBarControl.IsIndeterminate = true;
            ProgressText.Text = "";
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}

/// <summary>
/// Stacks the softphone's notifications in the bottom-right corner of the work area.
/// </summary>
public sealed class NotificationPopups
{
    /// <summary>
    /// At most six notifications are stacked at once.
    /// </summary>
    private const int Max = 6;

    private readonly List<Window> _open = new();

    /// Adds a notification to the stack, retiring the oldest open one once the stack is full,
    /// shows it in the corner and keeps it stacked as the others come and go or change height.
    public void Show(Window window)
    {
        // Make room first, so the newest is the one you see and retirement follows actual age.
        while (_open.Count >= Max) _open[0].Close();
        _open.Add(window);
        window.Closed += (_, _) => { _open.Remove(window); Arrange(); };
        // A differently-sized notification (a longer message, three buttons instead of one)
        // changes the height underneath the stack — re-stack when it changes.
        window.SizeChanged += (_, _) => Arrange();
        // Arrange before showing places the window in the corner from the start, using its set
        // height. The second pass after Show uses the measured height.
        Arrange();
        window.Show();
        Arrange();
    }

    public bool IsOpen(Func<Window, bool> match) => _open.Any(match);

    private void Arrange()
    {
        var work = SystemParameters.WorkArea;
        var bottom = work.Bottom - 6;
        // The oldest window sits lowest, 6 px above the work area's bottom, and each newer one is
        // placed above it. With heights 120 and 90 on a 1040 px bottom, the tops land at 914 and
        // 824.
        foreach (var window in _open)
        {
            // Before layout ActualHeight is zero, so the declared height stands in.
            var height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
            window.Left = work.Right - window.Width - 6;
            window.Top = bottom - height;
            bottom -= height;
        }
    }
}
