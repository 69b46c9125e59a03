using System;
using System.Windows;
using System.Windows.Controls;

namespace TelephoneSip.UI;

/// <summary>
/// A nudge from the agent: a non-modal prompt in the corner of the softphone window that
/// offers an action. "Plus tard" hands the prompt back to the caller through the snooze
/// callback and dismisses it.
/// </summary>
public partial class NudgeWindow : Window
{
    private readonly Action _action;
    private readonly Action _snooze;

    public NudgeWindow(Window owner, string title, string message, string actionLabel,
        Action action, Action snooze)
    {
        InitializeComponent();
        Owner = owner;
        TitleText.Text = title;
        MessageText.Text = message;
        ActionButton.Content = actionLabel;
        _action = action;
        _snooze = snooze;
        // Placement waits for Loaded, when ActualWidth and ActualHeight hold the laid-out size.
        Loaded += (_, _) => PlaceInCorner();
    }

    /// The bottom-right corner of the owner window, or of the work area when the owner
    /// is minimised.
    private void PlaceInCorner()
    {
        var window = Owner;
        // A minimised owner has no useful position, so the nudge goes to the screen corner
        // instead.
        if (window.WindowState == WindowState.Minimized)
        {
            var work = SystemParameters.WorkArea;
            Left = work.Right - ActualWidth - 8;
            Top = work.Bottom - ActualHeight - 8;
            return;
        }
        Left = window.Left + window.ActualWidth - ActualWidth - 8;
        Top = window.Top + window.ActualHeight - ActualHeight - 8;
    }

    private void OnActionClick(object sender, RoutedEventArgs e)
    {
        // The nudge closes before the action runs, so an action that shows another prompt does not
        // stack behind this one.
        Close();
        _action();
    }

    private void OnSnoozeClick(object sender, RoutedEventArgs e)
    {
        // Only "Plus tard" calls the snooze callback; the ✕ button dismisses without it.
        _snooze();
        Close();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
