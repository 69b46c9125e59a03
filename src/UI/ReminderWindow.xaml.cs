using System.Linq;
using System.Windows;
using TelephoneSip.Data;

namespace TelephoneSip.UI;

/// <summary>
/// Encart de rappel qui s'affiche quand l'échéancier détecte un rappel dû.
/// </summary>
public partial class ReminderWindow : Window
{
    private readonly TodoRepository _repository;
    private readonly TodoTask _task;

    public ReminderWindow(TodoRepository repository, TodoTask task, bool overdue)
    {
        InitializeComponent();
        _repository = repository;
        _task = task;
        TitleText.Text = task.Title;
        // Empty parts are dropped so no stray " · " appears. With no due date and no list, only
        // the priority is shown.
        DetailText.Text = string.Join(" · ", new[]
        {
            task.HasDue ? "Date limite " + task.DueText.ToLowerInvariant() : "",
            task.HasListName ? task.ListName : "",
            "Priorité " + task.PriorityText.ToLowerInvariant()
        }.Where(s => s.Length > 0));
        if (task.HasDescription)
        {
            DescriptionText.Text = task.Description;
            DescriptionText.Visibility = Visibility.Visible;
        }
        if (overdue)
        {
            KindText.Text = "TÂCHE EN RETARD";
            // FindResource throws if RedBrush, RedSoftBrush or Icon.Alert can't be found from this
            // window.
            KindText.Foreground = (System.Windows.Media.Brush)FindResource("RedBrush");
            BannerGlyph.Foreground = (System.Windows.Media.Brush)FindResource("RedBrush");
            BannerGlyph.Data = (System.Windows.Media.Geometry)FindResource("Icon.Alert");
            Banner.Background = (System.Windows.Media.Brush)FindResource("RedSoftBrush");
            BannerDisc.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF6, 0xCF, 0xD2));
        }
    }

    /// <summary>Identifiant de la tâche de cet encart.</summary>
    public long TaskId => _task.Id;

    /// <summary>Demande d'ouvrir la tâche (l'encart se ferme).</summary>
    public event Action<long>? OpenRequested;

    /// <summary>Une tâche a été modifiée (rappel reporté, tâche menée à bien).</summary>
    public event Action? Changed;

    private void OnSnoozeMenuClick(object sender, RoutedEventArgs e)
    {
        // Le clic ouvre le menu déroulant du bouton « Reporter… » (taille naturelle, jamais recadrée sur la largeur du bouton).
        if (sender is System.Windows.Controls.Button button && button.ContextMenu != null)
        {
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            button.ContextMenu.IsOpen = true;
        }
    }

    private void OnSnoozeClick(object sender, RoutedEventArgs e)
    {
        // A menu item without a string Tag defaults to 10 minutes.
        var preset = (sender as System.Windows.Controls.MenuItem)?.Tag as string ?? "10";
        // « Lundi » = le prochain lundi à 9h (celui de la semaine suivante si l'on est lundi).
        var now = DateTime.Now;
        // Days to the next Monday. Wednesday (3) gives (1-3+7)%7 = 5, Sunday gives 1, Monday gives
        // 0, which becomes 7 below.
        var daysUntilMonday = (1 - (int)now.DayOfWeek + 7) % 7;
        DateTime at = preset switch
        {
            "tomorrow" => now.Date.AddDays(1).AddHours(9),
            "monday" => now.Date.AddDays(daysUntilMonday == 0 ? 7 : daysUntilMonday).AddHours(9),
            _ => now.AddMinutes(int.Parse(preset))
        };
        // The snooze is written before Changed fires, so listeners see the stored value.
        _repository.Snooze(_task.Id, at);
        Changed?.Invoke();
        Close();
    }

    private void OnDoneClick(object sender, RoutedEventArgs e)
    {
        _repository.SetStatus(_task, "done");
        Changed?.Invoke();
        Close();
    }

    private void OnOpenClick(object sender, RoutedEventArgs e)
    {
        // The encart closes before OpenRequested is raised, so the task opens without the encart
        // on top.
        Close();
        OpenRequested?.Invoke(_task.Id);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
