using System.Windows.Input;

namespace TelephoneSip.UI;

/// <summary>Commande synchrone liée aux boutons XAML.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;

    public RelayCommand(Action<object?> execute) => _execute = execute;

    // Toujours exécutable : rien à signaler.
    public event EventHandler? CanExecuteChanged
    {
        // CanExecute is always true, so the event never fires and handlers need not be stored.
        add    { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => _execute(parameter);
}

/// <summary>
/// Commande asynchrone avec anti-réentrée : un second clic pendant l'opération est sans
/// effet. Les erreurs passent par <see cref="ErrorHandler"/> si défini, sinon elles
/// sont ignorées.
/// </summary>
public sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> _execute;
    private bool _running;

    public AsyncCommand(Func<Task> execute) => _execute = execute;

    /// <summary>Reçoit les erreurs des commandes.</summary>
    public static Action<Exception>? ErrorHandler { get; set; }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// While running, bound buttons are disabled through CanExecuteChanged.
    /// </summary>
    public bool CanExecute(object? parameter) => !_running;

    /// <summary>
    /// async void is required by ICommand; exceptions must be caught here or they would reach the
    /// dispatcher.
    /// </summary>
    public async void Execute(object? parameter)
    {
        // Guards re-entry even if a caller ignores CanExecute.
        if (_running) { return; }
        _running = true;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            await _execute();
        }
        catch (Exception ex)
        {
            // With no ErrorHandler set, the exception is swallowed silently.
            ErrorHandler?.Invoke(ex);
        }
        finally
        {
            // The flag resets in finally so a failed command can run again.
            _running = false;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
