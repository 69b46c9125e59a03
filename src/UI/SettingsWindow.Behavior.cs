using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TelephoneSip.Configuration;

namespace TelephoneSip.UI;

/// <summary>
/// Panel switching and the opening-hours controls.
/// </summary>
public partial class SettingsWindow
{
    private void OnCategoryChanged(object sender, SelectionChangedEventArgs e)
    {
        // SmsPage is null while loading; OriginalSource filters out SelectionChanged bubbling up
        // from child lists.
        if (SmsPage == null
            || !Equals(e.OriginalSource, CategoryList))
            return;
        ShowCategory(CategoryList.SelectedIndex);
    }

    /// <summary>
    /// Show one category panel and hide the others (the list order must match the panel order).
    /// </summary>
    private void ShowCategory(int index)
    {
        // The array position is the category index, so reordering it or the list remaps every
        // SelectedIndex used elsewhere.
        FrameworkElement[] panels = { GeneralPage, OperatorsPage, AccountsPage, CallsPage, SmsPage, LicencePage, AudioPage, ShortcutsPage, DataPage };
        for (var i = 0; i < panels.Length; i++)
            panels[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Greys the hours fields out when the schedule is off.
    /// </summary>
    private void OnScheduleToggled(object sender, RoutedEventArgs e)
    {
        // Null while loading, when the check box raises this before the fields exist.
        if (ScheduleFields == null || BreakEndBox == null)
            return;
        ScheduleFields.IsEnabled = ScheduleBox.IsChecked == true;
        ScheduleFields.Opacity = ScheduleBox.IsChecked == true ? 1.0 : 0.6;

        // Switching the schedule off clears the days, the hours and the break, so no
        // stale schedule is shown or saved afterwards.
        if (ScheduleBox.IsChecked != true)
        {
            foreach (var day in new[] { Day0, Day1, Day2, Day3, Day4, Day5, Day6 })
                day.IsChecked = false;
            ScheduleStartBox.Text = "";
            ScheduleEndBox.Text = "";
            BreakBox.IsChecked = false;
            BreakStartBox.Text = "";
            BreakEndBox.Text = "";
            return;
        }

        // Switching it on with no day gives the usual Monday-to-Friday, and 09:00-18:00
        // when no hours were typed, so the schedule is usable at once.
        if (new[] { Day0, Day1, Day2, Day3, Day4, Day5, Day6 }.All(d => d.IsChecked != true))
        {
            foreach (var weekday in new[] { Day0, Day1, Day2, Day3, Day4 })
                weekday.IsChecked = true;
            // Defaults only when both boxes are empty, so a single typed hour is never
            // overwritten.
            if (ScheduleStartBox.Text.Trim().Length == 0 && ScheduleEndBox.Text.Trim().Length == 0)
            {
                ScheduleStartBox.Text = "09:00";
                ScheduleEndBox.Text = "18:00";
            }
        }
    }

    private void OnBreakToggled(object sender, RoutedEventArgs e)
    {
        // Null while loading, when the check box raises this before the fields exist.
        if (BreakStartBox != null)
        {
            BreakStartBox.IsEnabled = BreakBox.IsChecked == true;
            BreakEndBox.IsEnabled = BreakBox.IsChecked == true;
        }
    }

    /// <summary>
    /// Grise les champs du répondeur quand il est coupé ; la page des messages ne propose alors
    /// qu'une annonce (comme LineEditor pour les autres lignes).
    /// </summary>
    private void OnVoicemailToggled(object sender, RoutedEventArgs e)
    {
        if (VoicemailFields == null) return;
        VoicemailFields.IsEnabled = VoicemailBox.IsChecked == true;
        VoicemailFields.Opacity = VoicemailBox.IsChecked == true ? 1 : 0.6;
        MainMessages.VoicemailEnabled = VoicemailBox.IsChecked == true;
        MainMessages.AnnouncementOnly = VoicemailBox.IsChecked != true;
    }

    /// <summary>
    /// Les horaires de la ligne principale tels qu'ils sont saisis, pour le texte de fermeture par
    /// défaut (comme LineEditor) : toujours actifs, une heure illisible garde celle par défaut.
    /// </summary>
    private AvailabilitySchedule ScheduleFromForm()
    {
        var schedule = new AvailabilitySchedule { Enabled = true };
        var days = new[] { Day0, Day1, Day2, Day3, Day4, Day5, Day6 };
        for (var d = 0; d < 7; d++) schedule.Days[d] = days[d].IsChecked == true;
        schedule.Start = AvailabilitySchedule.ParseTime(ScheduleStartBox.Text) ?? schedule.Start;
        schedule.End = AvailabilitySchedule.ParseTime(ScheduleEndBox.Text) ?? schedule.End;
        if (BreakBox.IsChecked == true)
        {
            schedule.BreakStart = AvailabilitySchedule.ParseTime(BreakStartBox.Text);
            schedule.BreakEnd = AvailabilitySchedule.ParseTime(BreakEndBox.Text);
        }
        return schedule;
    }
}
