using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PhoneNumbers;

namespace TelephoneSip.UI;

/// <summary>
/// Carte d'appel : actions rapides et note de l'appel.
/// </summary>
public partial class CallCard : UserControl
{
    // Le micro vient d'être coupé de lui-même pour la dictée (et il faut le rétablir
    // à la fin).
    private bool _mutedForDictation;

    public CallCard()
    {
        InitializeComponent();
    }

    // Si le micro est ouvert pendant la dictée, on le coupe, et on le rétablit
    // sans rien demander à la fin.
    private void OnNoteDictationStarted()
    {
        if (DataContext is CallViewModel vm && vm.IsConnected && !vm.IsMuted)
        {
            // The flag is set only when this card did the muting, so a mute the user chose is
            // never undone at the end of dictation.
            _mutedForDictation = true;
            vm.ToggleMuteCommand.Execute(null); // même porte que le bouton Muet
        }
    }

    private void OnNoteDictationStopped()
    {
        if (_mutedForDictation)
        {
            // If the user already unmuted during dictation, toggling would mute again, hence the
            // IsMuted check.
            if (DataContext is CallViewModel vm && vm.IsMuted)
                vm.ToggleMuteCommand.Execute(null);
        }
        // Cleared in every case so a later stop cannot unmute again.
        _mutedForDictation = false;
    }

    private void OnAddCallClick(object sender, RoutedEventArgs e)
    {
        // Pendant une conférence (ou quand on peut en démarrer une) le bouton
        // ramène ou ajoute un appel. Sinon il ouvre le pavé pour composer.
        if (DataContext is CallViewModel vm && (vm.IsInConference || vm.CanConference))
        {
            // The task is discarded, so exceptions from it are not observed here.
            _ = vm.ToggleConferenceAsync();
            return;
        }
        (Window.GetWindow(this) as MainWindow)?.FocusDialField();
    }

    // Ajouter le correspondant courant aux contacts pré-remplis.
    private void OnAddContactClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is CallViewModel vm)
            (Window.GetWindow(this) as MainWindow)?.RequestAddContact(vm.Call.CallerNumber);
    }
}
