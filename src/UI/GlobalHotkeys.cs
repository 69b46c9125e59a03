/*
 * Registers system-wide Ctrl+Shift key combinations against a WPF window's native handle and runs
 * a callback each time one is pressed. The constructor creates the handle if needed and hooks the
 * window's message procedure. Register then gives each combination a fresh id and maps that id to
 * its action. WndProc turns each WM_HOTKEY message back into a call to that action, and Dispose
 * unregisters everything before removing the hook.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace TelephoneSip.UI;

/// <summary>Raccourcis clavier systeme, actifs meme lorsque l'utilisateur est dans une autre application (Webex, navigateur).</summary>
public sealed class GlobalHotkeys : IDisposable
{
    /// <summary>
    /// WM_HOTKEY: its wParam carries the id that was passed to RegisterHotKey.
    /// </summary>
    const int WmHotkey = 0x0312;
    const uint ModControl = 0x2; // MOD_CONTROL
    const uint ModShift = 0x4;   // MOD_SHIFT
    const uint ModNoRepeat = 0x4000; // MOD_NOREPEAT : un appui maintenu ne provoque pas une rafale d'evenements

    readonly HwndSource? _source;
    readonly Dictionary<int, Action> _actions = new();
    int _nextId = 1;

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    static extern bool UnregisterHotKey(nint hWnd, int id);

    public GlobalHotkeys(Window window)
    {
        // EnsureHandle creates the native window if it does not exist yet, so hotkeys can be
        // registered before the window is shown.
        var handle = new WindowInteropHelper(window).EnsureHandle();
        _source = HwndSource.FromHwnd(handle);
        _source?.AddHook(WndProc);
    }

    /// <summary>Ctrl+Maj+<paramref name="key"/>.</summary>
    public bool Register(Key key, Action action)
    {
        if (_source == null) return false;
        // Ids start at 1 and are never reused; an id whose registration fails simply leaves a gap.
        int id = _nextId++;
        uint vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        // The call fails if another application already owns this combination. The action is
        // stored only on success, so no callback is kept for a refused id.
        if (!RegisterHotKey(_source.Handle, id, ModControl | ModShift | ModNoRepeat, vk)) return false;
        _actions[id] = action;
        return true;
    }

    public void UnregisterAll()
    {
        if (_source != null)
        {
            foreach (var id in _actions.Keys) UnregisterHotKey(_source.Handle, id);
        }
        _actions.Clear();
    }

    nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // Other messages, and hotkey ids not in the map, pass through unhandled.
        if (message == WmHotkey && _actions.TryGetValue(wParam.ToInt32(), out var action))
        {
            handled = true;
            action();
        }
        return nint.Zero;
    }

    public void Dispose()
    {
        UnregisterAll();
        _source?.RemoveHook(WndProc);
    }
}
