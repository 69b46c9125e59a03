using System.Threading.Tasks;
using System.Windows;
using TelephoneSip.Audio;
using TelephoneSip.Data;

namespace TelephoneSip.UI;

/// <summary>
/// Une popup par appel entrant, empilées en bas à droite de l'écran : un deuxième
/// appel qui arrive pendant qu'on est en ligne a la sienne au-dessus de la première.
/// La sonnerie tourne tant qu'aucun appel n'est en ligne ; en ligne, un simple bip
/// signale le nouvel arrivant.
/// </summary>
public sealed class IncomingCallPopups
{
    private readonly MainViewModel _main;
    private readonly Ringtone _ringtone;
    private readonly System.Func<string, CallMemo>? _memoLookup;
    private readonly List<(CallViewModel Call, IncomingCallWindow Window)> _open = new();

    /// <summary>« Fermer Office » demandé depuis la popup d'un appel.</summary>
    public event Action<CallViewModel>? CloseOfficeRequested;

    public IncomingCallPopups(MainViewModel main, Ringtone ringtone, System.Func<string, CallMemo>? memoLookup = null)
    {
        _main = main;
        _ringtone = ringtone;
        _memoLookup = memoLookup;
        // Subscriptions are never removed; this object is meant to live as long as the
        // MainViewModel.
        main.CallShown += OnCallShown;
        main.CallUpdated += OnCallUpdated;
    }

    private void OnCallShown(CallViewModel call)
    {
        // Un appel pris par le répondeur n'a pas de popup.
        if (!call.IsIncoming || call.IsVoicemail)
        {
            return;
        }
        var window = new IncomingCallWindow(call, _main.ClosedMessageAvailable);
        window.CloseOfficeRequested += callToClose => CloseOfficeRequested?.Invoke(callToClose);
        // Added before RefreshActiveCall so the new popup gets its colours and place in the stack
        // in the same pass.
        _open.Add((call, window));
        RefreshActiveCall();
        window.Show();
        // Déjà en ligne : un bip suffit, une sonnerie au milieu d'une conversation
        // serait insupportable.
        if (_main.Calls.Any(c => c.IsConnected))
        {
            _ringtone.Beep();
        }
        else
        {
            _ringtone.StartRinging();
        }
        // Not awaited: async void, so the popup and ringing never wait on the memo lookup.
        ShowMemoAsync(call, window);
    }

    /// <summary>
    /// Mémo de l'appelant, cherché en tâche de fond : la popup s'affiche sans
    /// l'attendre, et l'hôte décide ce qui vaut d'être affiché.
    /// </summary>
    private async void ShowMemoAsync(CallViewModel call, IncomingCallWindow window)
    {
        if (_memoLookup == null || string.IsNullOrWhiteSpace(call.Number))
        {
            return;
        }
        CallMemo? memo;
        try
        {
            // The lookup runs off the UI thread; the code after the await resumes on the UI
            // thread, where the window can be touched.
            memo = await Task.Run(() => _memoLookup(call.Number));
        }
        catch (System.Exception)
        {
            return; // Le mémo est un plus : l'appel reste traité sans lui.
        }
        // L'appel peut être fini entre-temps — la popup aussi, auquel cas il n'y a plus rien à montrer.
        if (memo != null && _open.Any(entry => ReferenceEquals(entry.Window, window)))
        {
            window.SetMemo(memo);
            Arrange();
        }
    }

    private void OnCallUpdated(CallViewModel call)
    {
        // An incoming call keeps its popup; as soon as it stops being incoming (answered, refused
        // or ended) the popup goes.
        if (call.IsIncoming)
        {
            return;
        }
        var index = _open.FindIndex(entry => ReferenceEquals(entry.Call, call));
        if (index >= 0)
        {
            var window = _open[index].Window;
            _open.RemoveAt(index);
            window.Close();
        }
        RefreshActiveCall();
        // Ringing stops when no popup is left, or when a call is connected, since an answered call
        // must not keep ringing behind the conversation.
        if (_open.Count == 0 || _main.Calls.Any(c => c.IsConnected))
        {
            _ringtone.Stop();
        }
    }

    /// <summary>Fermeture de l'application : plus une popup n'a de raison de survivre.</summary>
    public void CloseAll()
    {
        // Iterates over a copy because closing a window could run code that changes _open.
        foreach (var entry in _open.ToList())
        {
            entry.Window.Close();
        }
        _open.Clear();
        _ringtone.Stop();
    }

    /// <summary>
    /// Donne à chaque popup l'appel en cours : avec un appel actif, elle passe en
    /// seconde ligne ; sans, elle reste une simple popup d'appel entrant.
    /// </summary>
    private void RefreshActiveCall()
    {
        // Only the first active call is shown; each popup offers to put that one on hold.
        var active = _main.Calls.FirstOrDefault(c => c.IsActive);
        foreach (var entry in _open)
        {
            // L'appel entrant lui-même peut être l'appel actif : il ne se met pas en attente lui-même.
            entry.Window.SetActiveCall(ReferenceEquals(active, entry.Call) ? null : active);
        }
        Arrange();
    }

    private void Arrange()
    {
        // On empile les popups depuis le bas droit, celle du dernier appel
        // remontant au-dessus de la première.
        var area = SystemParameters.WorkArea;
        // A 6-pixel margin from the bottom and right of the work area, so the taskbar never hides
        // a popup.
        var bottom = area.Bottom - 6d;
        foreach (var entry in _open)
        {
            var window = entry.Window;
            window.Left = area.Right - window.Width - 6d;
            window.Top = bottom - window.Height;
            // Stacking uses each window's current Height, so Arrange must run again whenever a
            // height changes (second line, memo).
            bottom -= window.Height;
        }
    }
}
