/*
 * Lets the settings window pick and open the voicemail and call-recording folders, and show errors
 * on the right page. Each browse handler opens the folder dialog at the folder typed in its text
 * box, or at the default directory when that box is blank after trimming. The open handlers pass
 * the same trimmed-or-default folder to RecordingPlayer.OpenFolder. The error methods chain:
 * ShowMainError picks account 0 and a page, the category overload moves the list and view, and the
 * last overload reveals ErrorText.
 */
using System.Windows;
using System.Windows.Controls;
using TelephoneSip.Core;
using TelephoneSip.Sip;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using OpenFolderDialog = Microsoft.Win32.OpenFolderDialog;
using System.Windows.Forms;

namespace TelephoneSip.UI;

public partial class SettingsWindow : Window
{
    private void OnBrowseVoicemailFolderClick(object sender, RoutedEventArgs args)
    {
        OpenFolderDialog dialog = new()
        {
            Title = "Dossier des messages du répondeur",
            InitialDirectory = VoicemailFolderBox.Text.Trim().Length > 0
                ? VoicemailFolderBox.Text.Trim()
                : AppPaths.DefaultVoicemailDirectory
        };

        // ShowDialog returns a nullable bool, so cancelling or closing (false or null) leaves the
        // text box unchanged.
        if (dialog.ShowDialog(this) == true)
        {
            VoicemailFolderBox.Text = dialog.FolderName;
        }
    }

    private void OnOpenVoicemailFolderClick(object sender, RoutedEventArgs args)
    {
        string folder = VoicemailFolderBox.Text.Trim();
        RecordingPlayer.OpenFolder(this, folder.Length == 0 ? AppPaths.DefaultVoicemailDirectory : folder);
    }

    private void OnBrowseRecordFolderClick(object sender, RoutedEventArgs args)
    {
        OpenFolderDialog dialog = new()
        {
            Title = "Dossier des enregistrements d'appels",
            InitialDirectory = RecordFolderBox.Text.Trim().Length > 0
                ? RecordFolderBox.Text.Trim()
                : AppPaths.DefaultRecordingsDirectory
        };

        if (dialog.ShowDialog(this) == true)
        {
            RecordFolderBox.Text = dialog.FolderName;
        }
    }

    private void OnOpenRecordFolderClick(object sender, RoutedEventArgs args)
    {
        string folder = RecordFolderBox.Text.Trim();
        RecordingPlayer.OpenFolder(this, folder.Length == 0 ? AppPaths.DefaultRecordingsDirectory : folder);
    }

    private void ShowMainError(string message, int page = 0)
    {
        // The page argument defaults to 0, so callers that omit it land on the first account page.
        SelectAccount(0);
        ShowAccountPage(page);
        // CatAccounts is the list entry holding the account pages; the list selection and the
        // shown category must be set together to stay in step.
        ShowError(message, CatAccounts);
    }

    private void ShowError(string message, int category)
    {
        // Setting the list's selection and calling ShowCategory together keeps the highlighted
        // entry and the shown page in step.
        CategoryList.SelectedIndex = category;
        ShowCategory(category);
        ShowError(message);
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
