using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TelephoneSip.Audio;
using TelephoneSip.Configuration;
using TelephoneSip.Contacts;

namespace TelephoneSip.UI;

public partial class SettingsWindow : Window
{
    internal static string Clean(string text)
    {
        return text.Trim();
    }

    private MenuItem MakeMenuItem(string header, string icon,
        RoutedEventHandler click)
    {
        var item = new MenuItem { Header = header };
        item.Icon = new IconView
        {
            Width = 16,
            Height = 16,
            Data = (Geometry)FindResource(icon)
        };
        item.Click += click;
        return item;
    }

    private void OnHookProFrames(object s, RoutedEventArgs e)
    {
        HookProFrames();
    }

    private void OnDisplayNameChanged(object a, TextChangedEventArgs b)
    {
        MainMessages.LineName = DisplayNameBox.Text.Trim();
    }

    private string DefaultClosedGreeting()
    {
        return VoicemailGreeting.DefaultClosedText(ScheduleFromForm(), DisplayNameBox.Text.Trim());
    }

    private void RaiseProRequested()
    {
        ProRequested?.Invoke();
    }

    private void AddFocusLineBox(string key, string label, AppSettings current)
    {
        // A null FocusLines list leaves every box unchecked. Tag carries the key that the setting
        // stores.
        FocusLinesPanel.Children.Add(new CheckBox
        {
            Content = label,
            Tag = key,
            Margin = new Thickness(0, 0, 20, 6),
            IsChecked = current.FocusLines != null && current.FocusLines.Contains(key)
        });
    }

    private void RaiseProRequestedFromTab()
    {
        ProRequested?.Invoke();
    }

    private void RefreshAccounts()
    {
        FillAccounts();
    }

    private void OnOvhAccountTextChanged(object s, TextChangedEventArgs e)
    {
        FillAccounts();
    }

    private void OnSipAccountTextChanged(object s, TextChangedEventArgs e)
    {
        FillAccounts();
    }

    private void OnMicLevel(double level)
    {
        // The level callback may not arrive on the UI thread. The bar works in percent, so a level
        // of 0.42 shows as 42.
        Dispatcher.BeginInvoke(new Action(() => MicLevelBar.Value = level * 100));
    }

    private void OnWindowClosed(object s, EventArgs e)
    {
        // The tester lives only as long as this window.
        _audioTester.Dispose();
    }

    /// <summary>
    /// One button per source does three things. A second click while that source is connecting
    /// cancels it. If the source is connected, it disconnects after the user confirms. Otherwise it
    /// connects.
    /// </summary>
    private async void OnContactsConnectClick(object sender, RoutedEventArgs e)
    {
        var sync = _contactSync;
        // The button's CommandParameter names the source. A button without one is treated as
        // "google".
        var source = (sender as Button)?.CommandParameter as string ?? "google";
        if (sync == null)
            return;
        // _contactsConnecting holds the one source being connected, so a click on any other source
        // during that time starts a new connection instead of cancelling.
        if (_contactsConnecting == source)
        {
            _contactsCancel?.Cancel();
            return;
        }

        if (sync.IsConnected(source))
        {
            if (MessageBox.Show(this,
                    "Déconnecter " + sync.Source(source).Label +
                    " ? Les contacts importés disparaissent d'AlloDesk (vos propres contacts restent) et l'accès est oublié sur cet ordinateur.",
                    "Contacts " + sync.Source(source).Label, MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                sync.Disconnect(source);
                RefreshContactsSyncStatus();
            }

            return;
        }

        // These are set before the refresh so the status can show this source as connecting and
        // offer cancel.
        _contactsConnecting = source;
        _contactsCancel = new CancellationTokenSource();
        RefreshContactsSyncStatus();

        try
        {
            await sync.ConnectAsync(source, _contactsCancel.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message,
                "Contacts " + sync.Source(source).Label, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // This reset runs on success, cancel and failure alike. Without it the button would
            // stay in its cancel state.
            _contactsCancel.Dispose();
            _contactsCancel = null;
            _contactsConnecting = null;
            RefreshContactsSyncStatus();
        }
    }
}
