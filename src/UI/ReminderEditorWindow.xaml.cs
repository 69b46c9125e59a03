using System.Globalization;
using System.Windows;
using TelephoneSip.Configuration;
using TelephoneSip.Data;

namespace TelephoneSip.UI;

/// <summary>
/// Création / modification d'un rappel pour une tâche.
/// Jamais d'explosion en occurrences : la série est stockée telle quelle
/// (<see cref="TodoReminder"/>), et l'échéancier en calcule la prochaine occurrence.
/// </summary>
public partial class ReminderEditorWindow : Window
{
    /// <summary>
    /// The frequency combo's item index is the position in this array, both when filling it and
    /// when reading the choice back, so the order here defines what each item means.
    /// </summary>
    private static readonly string[] Frequencies = { "once", "daily", "weekly", "monthly", "yearly", "weekdays", "custom" };
    /// <summary>
    /// False while controls are filled from code; every change handler returns early until it is
    /// true.
    /// </summary>
    private bool _ready;

    public ReminderEditorWindow(string taskTitle, TodoReminder? existing, TodoReminder defaults)
    {
        InitializeComponent();
        TimeBox.Attach(FromBox, ToBox);
        TaskText.Text = taskTitle;
        var value = existing ?? defaults;
        StartDate.SelectedDate = value.StartDate.Date;
        EndDate.SelectedDate = value.EndDate?.Date;
        FromBox.Text = value.From.ToString("hh\\:mm", CultureInfo.InvariantCulture);
        ToBox.Text = value.To.ToString("hh\\:mm", CultureInfo.InvariantCulture);
        AllDayBox.IsChecked = value.AllDay;
        // A stored count of 0 or less is shown as 1.
        EveryBox.Text = Math.Max(1, value.Every).ToString();
        // Unit box index 0 is days, 1 weeks, 2 months; any other stored unit shows as days, and
        // Save maps the index back the same way.
        UnitBox.SelectedIndex = value.Unit == "weeks" ? 1 : value.Unit == "months" ? 2 : 0;
        RemoveButton.Visibility = existing != null ? Visibility.Visible : Visibility.Collapsed;
        FillFrequencies(value.Frequency);
        _ready = true;
        // Called directly because the checkbox and combo were set while _ready was false; the
        // frequency handler never reads its arguments, hence null!.
        OnAllDayChanged(this, new RoutedEventArgs());
        OnFrequencyChanged(this, null!);
    }

    /// <summary>La règle choisie (null si on enlève le rappel).</summary>
    public TodoReminder? Result { get; private set; }
    /// <summary>Vrai si l'utilisateur veut enlever le rappel existant.</summary>
    public bool Removed { get; private set; }

    /// <summary>Les libellés "Chaque …" suivent la date de départ : on les relit à chaque changement.</summary>
    private void FillFrequencies(string selected)
    {
        // With no start date chosen, the labels are computed for tomorrow.
        var start = StartDate.SelectedDate ?? DateTime.Today.AddDays(1);
        // An unknown frequency falls back to index 0, "once".
        var index = Math.Max(0, Array.IndexOf(Frequencies, selected));
        // Clearing and refilling the items raises selection changes; holding _ready false makes
        // the handlers skip them until the previous index is restored.
        _ready = false;
        FrequencyBox.Items.Clear();
        foreach (var frequency in Frequencies)
            FrequencyBox.Items.Add(frequency == "custom"
                ? "Personnaliser…"
                : TodoReminder.FrequencyLabel(frequency, start, 1, "days"));
        FrequencyBox.SelectedIndex = index;
        _ready = true;
    }

    private void OnStartChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        // Math.Max turns a SelectedIndex of -1 into 0 so the array lookup cannot fail.
        FillFrequencies(Frequencies[Math.Max(0, FrequencyBox.SelectedIndex)]);
    }

    private void OnAllDayChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        var allDay = AllDayBox.IsChecked == true;
        FromBox.IsEnabled = ToBox.IsEnabled = !allDay;
        FromBox.Opacity = ToBox.Opacity = allDay ? 0.5 : 1;
    }

    private void OnFrequencyChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        CustomPanel.Visibility = FrequencyBox.SelectedIndex == Array.IndexOf(Frequencies, "custom")
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (StartDate.SelectedDate is not { } start) { Show("Indiquez le premier jour."); return; }
        var from = AvailabilitySchedule.ParseTime(FromBox.Text);
        var to = AvailabilitySchedule.ParseTime(ToBox.Text);
        // Times are required only when all day is unchecked; with all day on, unparsed times
        // become 08:00 and 19:00 in the rule.
        if (AllDayBox.IsChecked != true && (from == null || to == null))
        {
            Show("Créneau : indiquez une heure de début et une heure de fin, par exemple 16:00 et 18:00 (la notification arrive à l'heure de début).");
            return;
        }
        // Reached only with both times parsed, so equal start and end times are accepted but an
        // end before the start is not.
        if (AllDayBox.IsChecked != true && to < from) { Show("Créneau : l'heure de fin est avant l'heure de début."); return; }
        if (EndDate.SelectedDate is { } end && end.Date < start.Date) { Show("Le dernier jour est avant le premier."); return; }
        var frequency = Frequencies[Math.Max(0, FrequencyBox.SelectedIndex)];
        // Unparsable or out-of-range counts are replaced by 1 without a message: "0", "abc" and
        // "1000" all give 1, while "999" is kept.
        var every = int.TryParse(EveryBox.Text.Trim(), out var value) && value > 0 && value < 1000 ? value : 1;
        // A one-off rule never keeps an end date, whatever the end picker shows.
        var rule = new TodoReminder
        {
            StartDate = start.Date,
            EndDate = frequency == "once" ? null : EndDate.SelectedDate?.Date,
            From = from ?? new TimeSpan(8, 0, 0),
            To = to ?? new TimeSpan(19, 0, 0),
            AllDay = AllDayBox.IsChecked == true,
            Frequency = frequency,
            Every = every,
            Unit = UnitBox.SelectedIndex == 1 ? "weeks" : UnitBox.SelectedIndex == 2 ? "months" : "days"
        };
        // Une règle qui ne donne jamais de prochaine occurrence avant la fin serait enregistrée pour rien.
        if (rule.NextOccurrence(DateTime.Now) is null)
        {
            // The specific message covers only a one-off rule starting today; its suggestion is
            // the next whole hour, so at 14:20 it proposes 15:00.
            string reason = rule.StartDate == DateTime.Today && frequency == "once"
                ? $"L'heure de début {rule.From:hh\\:mm} est déjà passée aujourd'hui : indiquez une heure à venir dans « De » (par exemple {DateTime.Now.AddHours(1):HH}:00)."
                : "Avec ces réglages, aucune notification ne serait envoyée à l'avenir : choisissez une date ou une heure à venir.";
            Show(reason);
            return;
        }
        // Result is set only once the rule has passed every check.
        Result = rule;
        DialogResult = true;
    }

    private void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        // Result stays null here, so a true DialogResult alone does not mean a rule was returned.
        Removed = true;
        DialogResult = true;
    }

    private void Show(string message)
    {
        MessageText.Text = message;
        MessageText.Visibility = Visibility.Visible;
    }
}
