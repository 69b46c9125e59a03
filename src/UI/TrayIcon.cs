using TelephoneSip.Sip;
using Forms = System.Windows.Forms;

namespace TelephoneSip.UI;

/// <summary>
/// L'icône de la zone de notification : un clic ouvre la fenêtre, le menu donne les bascules
/// de statut et les commandes ; les bulles Windows passent par elle.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly Forms.NotifyIcon _icon;
    private readonly Forms.ContextMenuStrip _menu = new();
    private readonly Forms.ToolStripMenuItem _doNotDisturb;
    private readonly Forms.ToolStripMenuItem _forwarding;
    private Action? _balloonClick;

    public TrayIcon()
    {
        _menu.Items.Add("Ouvrir", null, (_, _) => OpenRequested?.Invoke());
        _menu.Items.Add("Historique", null, (_, _) => HistoryRequested?.Invoke());
        _menu.Items.Add(new Forms.ToolStripSeparator());
        _doNotDisturb = new Forms.ToolStripMenuItem("Ne pas déranger", null, (_, _) => DoNotDisturbToggleRequested?.Invoke());
        _forwarding = new Forms.ToolStripMenuItem("Renvoi d'appels", null, (_, _) => ForwardToggleRequested?.Invoke());
        _menu.Items.Add(_doNotDisturb);
        _menu.Items.Add(_forwarding);
        _menu.Items.Add(new Forms.ToolStripSeparator());
        _menu.Items.Add("Paramètres", null, (_, _) => SettingsRequested?.Invoke());
        _menu.Items.Add("Reconnecter les lignes", null, (_, _) => ReconnectRequested?.Invoke());
        _menu.Items.Add("Quitter", null, (_, _) => ExitRequested?.Invoke());

        _icon = new Forms.NotifyIcon
        {
            Icon = LoadIcon(),
            Text = "Déconnecté",
            ContextMenuStrip = _menu,
            Visible = true,
        };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left) OpenRequested?.Invoke();
        };
        _icon.BalloonTipClicked += (_, _) =>
        {
            var action = _balloonClick;
            _balloonClick = null;
            action?.Invoke();
        };
        _icon.BalloonTipClosed += (_, _) => _balloonClick = null;
    }

    public event Action? OpenRequested;
    public event Action? HistoryRequested;
    public event Action? SettingsRequested;
    public event Action? ReconnectRequested;
    public event Action? ExitRequested;
    public event Action? DoNotDisturbToggleRequested;
    public event Action? ForwardToggleRequested;

    public void SetForwarding(bool enabled) => _forwarding.Checked = enabled;

    public void SetDoNotDisturb(bool enabled) => _doNotDisturb.Checked = enabled;

    /// <summary>L'état de la ligne principale, dans l'infobulle de l'icône.</summary>
    public void SetStatus(RegistrationState state, string text)
    {
        // Windows caps the tooltip at 127 characters.
        var tip = text.Length > 0 ? text : state == RegistrationState.Connected ? "Connecté" : "Déconnecté";
        _icon.Text = tip.Length > 127 ? tip[..127] : tip;
    }

    /// <summary>Bulle Windows ; <paramref name="onClick"/> est appelé si l'on clique dessus.</summary>
    public void ShowBalloon(string title, string text, Action? onClick)
    {
        _balloonClick = onClick;
        // An empty text makes Windows refuse the balloon.
        _icon.ShowBalloonTip(5000, title, text.Length > 0 ? text : title, Forms.ToolTipIcon.None);
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }

    /// <summary>L'icône livrée avec le programme (Assets/tray.ico, une image neutre en attendant le dessin).</summary>
    private static System.Drawing.Icon LoadIcon()
    {
        var resource = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/tray.ico"));
        using var stream = resource.Stream;
        return new System.Drawing.Icon(stream);
    }
}
