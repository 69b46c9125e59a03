using System.Windows;
using System.Windows.Controls;
using NAudio.Wave;
using TelephoneSip.Audio;

namespace TelephoneSip.UI;

/// <summary>Bouton de dictée de texte : un clic démarre l'écoute, un autre clic l'arrête et inscrit la phrase
/// reconnue là où se trouvait le curseur de saisie.</summary>
public partial class DictationButton : UserControl
{
    public static readonly DependencyProperty TargetProperty =
        DependencyProperty.Register(nameof(Target), typeof(TextBox), typeof(DictationButton));

    /// <summary>Champ dans lequel la phrase reconnue est insérée.</summary>
    public TextBox? Target
    {
        get => (TextBox?)GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    const string IdleTip = "Dicter la note : cliquez, parlez, puis cliquez à nouveau";

    // Une seule dictée à la fois : démarrer une dictée arrête celle d'un autre bouton.
    static DictationButton? _active;
    VoiceDictation? _dictation;

    /// <summary>Levé quand l'écoute commence.</summary>
    public event Action? DictationStarted;

    /// <summary>Levé quand l'écoute s'arrête.</summary>
    public event Action? DictationStopped;

    /// <summary>Vrai lors du <c>Unchecked</c> déclenché par le déchargement du contrôle : l'enregistrement est jeté, le
    /// texte encore en route ne doit pas être écrit dans un champ qui n'existe plus.</summary>
    bool _discard;

    public DictationButton()
    {
        InitializeComponent();
        Unloaded += (_, _) =>
        {
            // The flag is raised only around this forced uncheck, so a normal click still
            // transcribes.
            _discard = true;
            Toggle.IsChecked = false;
            _discard = false;
        };
    }

    /// <summary>Vrai pendant l'écoute.</summary>
    public bool IsListening => Toggle.IsChecked == true;

    async void OnUnchecked(object sender, RoutedEventArgs e)
    {
        // The field is cleared before Stop so that LimitReached or Failed callbacks queued for
        // this dictation find it no longer current and do nothing.
        var dictation = _dictation;
        _dictation = null;
        if (_active == this) _active = null;
        Toggle.ToolTip = IdleTip;
        if (dictation == null) return;
        float[] extrait = dictation.Stop();
        // Raised before transcription, which can take a while, so listeners learn at once that the
        // mic is off.
        DictationStopped?.Invoke();
        if (_discard) return;
        if (!VoiceDictation.HasSpeech(extrait))
        {
            // Un extrait d'au moins une seconde sans parole : le micro est resté muet du début à la fin. Une dictée courte ne
            // doit pas faire parler pour rien.
            if (extrait.Length >= SpeechToText.SampleRate)
                MessageWindow.Info(Window.GetWindow(this), "Aucune parole entendue",
                    "Le micro n'a capté que du silence. Vérifiez le micro choisi dans Paramètres, rubrique Audio (le bouton Tester le micro affiche le niveau capté).", warning: false);
            return;
        }

        SetBusy(true);
        try
        {
            // No cancellation: the result may arrive after the field has changed; the busy state
            // blocks a second click meanwhile.
            string phrase = await SpeechToText.TranscribeAsync(extrait, CancellationToken.None);
            if (phrase.Length > 0) InsertText(phrase);
        }
        catch (Exception ex)
        {
            MessageWindow.Info(Window.GetWindow(this), "Dictée vocale impossible",
                "Le texte n'a pas pu être obtenu à partir de votre voix.\n\nDétail : " + ex.Message, warning: true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>Marque le bouton occupé pendant que le texte part vers la reconnaissance : il ne répond plus aux clics.</summary>
    void SetBusy(bool busy)
    {
        Toggle.Tag = busy ? "busy" : null;
        Toggle.IsHitTestVisible = !busy;
        Toggle.ToolTip = busy ? "Écriture du texte…" : IdleTip;
    }

    /// <summary>Insère le texte à la place du curseur de saisie, puis remet le curseur juste après lui : on peut dicter
    /// plusieurs phrases, ou saisir à la main entre deux dictées.</summary>
    void InsertText(string phrase)
    {
        var t = Target;
        if (t == null) return;
        var text = VoiceDictation.Insert(t.Text, t.CaretIndex, phrase, out int place);
        // MaxLength 0 means no limit. Example: limit 10, result of 14 characters is cut to 10 and
        // a caret at 12 drops to 10.
        if (t.MaxLength > 0 && text.Length > t.MaxLength)
        {
            text = text[..t.MaxLength];
            place = Math.Min(place, text.Length);
        }
        t.Text = text;
        t.CaretIndex = place;
        t.Focus();
        t.ScrollToEnd();
    }

    void OnChecked(object sender, RoutedEventArgs e)
    {
        var parent = Window.GetWindow(this);
        // If the speech model is missing and not installed, the toggle is reverted; this re-enters
        // OnUnchecked, which returns early because _dictation is null.
        if (!SpeechSetupWindow.EnsureInstalled(parent))
        {
            Toggle.IsChecked = false;
            return;
        }
        // Unchecking the other button runs its OnUnchecked synchronously, so its recording is
        // stopped and transcribed into its own field.
        if (_active is { } other && other != this) other.Toggle.IsChecked = false;
        var dictation = new VoiceDictation();

        // La limite atteinte arrête l'écoute, si cette dictée est toujours celle en cours.
        dictation.LimitReached += () =>
        {
            // Events may come from the audio thread; the toggle is touched only on the UI thread.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (ReferenceEquals(_dictation, dictation)) Toggle.IsChecked = false;
            }));
        };

        dictation.Failed += error => Dispatcher.BeginInvoke((Action)(() =>
        {
            // Le micro s'est arrêté pendant l'écoute : périphérique retiré, carte déconnectée.
            if (!ReferenceEquals(_dictation, dictation)) return;
            Toggle.IsChecked = false;
            MessageWindow.Info(Window.GetWindow(this), "Dictée interrompue",
                "Le micro s'est arrêté : " + error, warning: true);
        }));
        try
        {
            dictation.Start();
        }
        catch (Exception ex)
        {
            // _dictation is still null here, so the uncheck below does not try to stop a dictation
            // that never started.
            dictation.Dispose();
            Toggle.IsChecked = false;
            MessageWindow.Info(parent, "Dictée vocale impossible",
                "Le micro n'a pas pu être ouvert. Vérifiez le micro choisi dans Paramètres, rubrique Audio, et l'accès au micro dans les paramètres de confidentialité de Windows." +
                "\n\nDétail : " + ex.Message, warning: true);
            return;
        }
        // Set only after Start succeeded, which is what lets the event handlers above recognise
        // this dictation as current.
        _dictation = dictation;
        _active = this;
        Toggle.ToolTip = "Arrêter et écrire le texte";
        Target?.Focus();
        DictationStarted?.Invoke();
    }
}
