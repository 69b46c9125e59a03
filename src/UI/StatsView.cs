/*
 * Builds a call-statistics panel from the call history. Reload sets the lock overlay, trial button
 * and export button from the license, then caches the records since the period chosen in
 * PeriodBox, minus those with status "en_cours". Compute turns that cache into totals, an answer
 * rate, durations, a daily or weekly bar chart and three ranked lists. The _records and _days
 * fields are shared state between these steps, and a CSV export writes whatever the last Reload
 * cached.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelephoneSip.Core;
using TelephoneSip.Data;
using TelephoneSip.Licensing;

namespace TelephoneSip.UI;

public partial class StatsView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
{
    /// <summary>
    /// Raised by OnProClick; nothing happens if no handler is attached.
    /// </summary>
    public event System.Action? ProRequested;

    private readonly TelephoneSip.Data.CallHistoryRepository _history;
    private readonly TelephoneSip.Licensing.LicenseManager _license;
    /// <summary>
    /// Set only at the end of the constructor, so OnPeriodChanged cannot reload before _history and
    /// _license are assigned.
    /// </summary>
    private bool _ready;

    /// <summary>
    /// One chart bar: Date is a day, or the first day of a 7-day bucket when Weekly is set;
    /// BarHeight and MissedHeight split the bar's pixel height.
    /// </summary>
    private sealed class DayPoint
    {
        public System.DateTime Date;
        public int Count;
        public int Missed;
        public double BarHeight { get; set; }
        public double MissedHeight { get; set; }
        public string Label { get; set; } = "";
        public double Width { get; set; }
        public string CountText { get; set; } = "";
        public bool Weekly;
        public string Tooltip { get; set; } = "";
    }

    /// <summary>
    /// Order is read only when FillRank is called with byOrder; BarWidth is scaled against the
    /// largest count among the shown items.
    /// </summary>
    private sealed class RankItem
    {
        public string Label { get; set; } = "";
        public int Count { get; set; }
        public int Order { get; set; }
        public string CountText => Count.ToString();
        public double BarWidth { get; set; }
    }

    private System.Collections.Generic.List<TelephoneSip.Data.CallRecord> _records = new System.Collections.Generic.List<TelephoneSip.Data.CallRecord>();
    private System.Collections.Generic.List<DayPoint> _days = new System.Collections.Generic.List<DayPoint>();

    public StatsView(TelephoneSip.Data.CallHistoryRepository history, TelephoneSip.Licensing.LicenseManager license)
    {
        this.InitializeComponent();
        _history = history;
        _license = license;
        _ready = true;
    }

    public void Reload()
    {
        // Non-Pro users see the overlay and cannot export, while the trial button shows only for
        // the Free status.
        LockOverlay.Visibility = _license.IsPro ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        TrialButton.Visibility = (_license.Status == TelephoneSip.Licensing.LicenseStatus.Free)
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        ExportButton.IsEnabled = _license.IsPro;
        System.DateTimeOffset from = this.PeriodStart();
        try
        {
            // If the read throws, the error goes to CountText and the previous figures stay on
            // screen, because Compute is skipped.
            _records = this._history.GetSince(from, 50000).Where(r => (r.Status != "en_cours")).ToList();
        }
        catch (System.Exception ex)
        {
            CountText.Text = "Lecture de l'historique impossible : " + ex.Message;
            return;
        }
        this.Compute(from);
    }

    /// <summary>
    /// Returns an inclusive start, for example today minus 6 days for a 7-day window. Any other
    /// selection returns MinValue, which Compute treats as "all history".
    /// </summary>
    private System.DateTimeOffset PeriodStart()
    {
        System.DateTime today = System.DateTime.Today;
        switch (PeriodBox.SelectedIndex)
        {
            case 0: return today.AddDays(-6);
            case 1: return today.AddDays(-29);
            case 2: return today.AddMonths(-3).AddDays(1);
            case 3: return today.AddMonths(-12).AddDays(1);
        }
        return System.DateTimeOffset.MinValue;
    }

    private void Compute(System.DateTimeOffset from)
    {
        int total = this._records.Count;
        System.Collections.Generic.List<TelephoneSip.Data.CallRecord> incoming = this._records.Where(r => r.CallType == "entrant").ToList();
        System.Collections.Generic.List<TelephoneSip.Data.CallRecord> outgoing = this._records.Where(r => r.CallType == "sortant").ToList();
        int missed = this._records.Count(r => r.IsMissed);
        // Only incoming calls with these four statuses count toward the rate; incoming calls with
        // other statuses stay in the totals only.
        System.Collections.Generic.List<TelephoneSip.Data.CallRecord> answerable = incoming.Where(r => r.Status == "repondu" || r.Status == "manque" || r.Status == "repondeur" || r.Status == "ferme").ToList();
        int answered = answerable.Count(r => r.Status == "repondu");
        // Durations are summed only for answered calls, and the average divides by answered calls
        // lasting over zero seconds using integer division, so 125 s over 2 calls gives 62 s,
        // shown as "1 min".
        int totalSeconds = this._records.Where(r => r.AnsweredAt.HasValue).Sum(r => r.DurationSeconds);
        int talked = this._records.Count(r => r.AnsweredAt.HasValue && r.DurationSeconds > 0);
        TotalText.Text = total.ToString();
        IncomingText.Text = incoming.Count.ToString();
        OutgoingText.Text = outgoing.Count.ToString();
        MissedText.Text = missed.ToString();
        // A value of -1 marks "no answerable calls", shown as a dash in the neutral brush; 8
        // answered of 10 gives 80, which is green.
        double rate = (answerable.Count == 0) ? -1 : 100.0 * answered / answerable.Count;
        AnswerRateText.Text = (rate < 0) ? "–" : System.Math.Round(rate) + " %";
        AnswerRateText.Foreground = (System.Windows.Media.Brush)this.FindResource(
            rate < 0 ? "InkBrush" : rate >= 80 ? "GreenBrush" : rate >= 50 ? "AmberBrush" : "RedBrush");
        TotalDurationText.Text = FormatDuration(totalSeconds);
        AverageDurationText.Text = (talked == 0) ? "–" : FormatDuration(totalSeconds / talked);

        // Évolution : un point par jour, ou par semaine au-delà de ~2 mois de données.
        System.DateTime first = (from == System.DateTimeOffset.MinValue)
            ? (this._records.Count == 0 ? System.DateTime.Today : this._records.Min(r => r.StartedAt.LocalDateTime.Date)) : from.LocalDateTime.Date;
        System.DateTime last = System.DateTime.Today;
        int span = System.Math.Max(1, (last - first).Days + 1);
        // A 3-month period spans about 91 days, so it switches to weekly buckets.
        bool weekly = span > 62;
        System.Collections.Generic.Dictionary<System.DateTime, DayPoint> byDay = new System.Collections.Generic.Dictionary<System.DateTime, DayPoint>();
        // Bucket keys are first plus whole multiples of 7 (weekly) or 1 (daily), so each record
        // must map onto exactly these dates.
        for (System.DateTime d = first; d <= last; d = weekly ? d.AddDays(7) : d.AddDays(1))
        {
            byDay[d] = new DayPoint { Date = d, Weekly = weekly };
        }
        foreach (TelephoneSip.Data.CallRecord r in this._records)
        {
            System.DateTime d = r.StartedAt.LocalDateTime.Date;
            // Snaps a date to its bucket start: with first on the 1st, a call on the 10th gives
            // 9/7*7 = 7, landing in the bucket of the 8th. Dates outside the buckets fail
            // TryGetValue and are skipped.
            if (weekly) d = first.AddDays((d - first).Days / 7 * 7);
            if (byDay.TryGetValue(d, out DayPoint? point))
            {
                point.Count++;
                if (r.IsMissed)
                {
                    point.Missed++;
                }
            }
        }
        this._days = byDay.Values.OrderBy(p => p.Date).ToList();
        // Clamped to at least 1 so an all-zero chart does not divide by zero.
        int max = System.Math.Max(1, this._days.Max(p => p.Count));
        // The available width is shared between bars, clamped to 14..34 px: 30 days gives about
        // 25.3 px, while 7 days would give 108 and is clamped to 34.
        double width = System.Math.Max(14, System.Math.Min(34, 760.0 / System.Math.Max(1, this._days.Count)));
        foreach (DayPoint point in this._days)
        {
            // Heights scale to 130 px for the busiest bar; with max 10, a day of 5 calls with 2
            // missed gets 65 px total, 26 missed and 39 answered. Non-empty bars keep at least 2
            // px.
            double height = 130.0 * point.Count / max;
            point.MissedHeight = (point.Count == 0) ? 0 : height * point.Missed / point.Count;
            point.BarHeight = System.Math.Max((point.Count > 0) ? 2 : 0, height - point.MissedHeight);
            point.Width = width;
            // Short charts label every bar; longer daily charts label the 1st of each month and
            // the first bar with a full date, and days divisible by 5 with the day number only.
            point.Label = weekly ? point.Date.ToString("dd/MM")
                : (this._days.Count <= 14) ? point.Date.ToString("dd/MM")
                : (point.Date.Day == 1 || point == this._days[0]) ? point.Date.ToString("dd/MM")
                : (point.Date.Day % 5 == 0) ? point.Date.Day.ToString() : "";
            // Counts appear on every non-empty bar up to 31 bars, and beyond that only on the
            // tallest ones.
            point.CountText = (point.Count > 0 && (this._days.Count <= 31 || point.Count == max))
                ? point.Count.ToString() : "";
            point.Tooltip = ((weekly ? "Semaine du " : "") + point.Date.ToString("dddd d MMMM yyyy") + " : " + point.Count + " appel(s), " + point.Missed + " manqué(s)");
        }
        this.Chart.ItemsSource = this._days;
        this.ChartTitle.Text = weekly ? "Appels par semaine" : "Appels par jour";
        this.ChartEmpty.Visibility = (total == 0) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        int daysWithCalls = this._days.Count(p => (p.Count > 0));
        // The average per active day is not shown for weekly charts, since a bar is not a day.
        this.PerDayText.Text = (daysWithCalls == 0) ? "–"
            : weekly ? "–"
            : System.Math.Round(1.0 * total / daysWithCalls, 1).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);

        // Callers are grouped by normalized number, and empty keys are dropped; each row is
        // labelled with its group's first record.
        FillRank(TopCallers, TopCallersEmpty, this._records.GroupBy(r => PhoneNumberFormatter.ToKey(r.CallerNumber)).
            Where(g => g.Key.Length > 0).Select(g => new RankItem
            {
                Label = g.First().DisplayText, Count = g.Count()
            }));
        // Only incoming calls carrying a called number are grouped; an empty description falls
        // back to the literal label.
        FillRank(ByCalled, ByCalledEmpty, incoming.Where(r => r.HasCalledNumber)
            .GroupBy(r => PhoneNumberFormatter.ToKey(r.CalledNumber)).Select(g => new RankItem
            {
                Label = !string.IsNullOrEmpty(TelephoneSip.Data.CallRecord.DescribeCalledNumber(g.First().CalledNumber)) ? TelephoneSip.Data.CallRecord.DescribeCalledNumber(g.First().CalledNumber) : "Numéro masqué",
                Count = g.Count()
            }));
        // Label example: hour 23 gives "23 h – 00 h". byOrder is not passed, so hours are ranked
        // by count like the other lists.
        FillRank(ByHour, ByHourEmpty, this._records.GroupBy(r => r.StartedAt.LocalDateTime.Hour)
            .Select(g => new RankItem
            {
                Label = g.Key.ToString("00") + " h – " + ((g.Key + 1) % 24).ToString("00") + " h",
                Count = g.Count(), Order = g.Key
            }));
        string period = (from == System.DateTimeOffset.MinValue) ? "depuis le " + first.ToString("dd/MM/yyyy")
            : "du " + first.ToString("dd/MM/yyyy") + " au " + last.ToString("dd/MM/yyyy");
        PeriodText.Text = period;
        CountText.Text = total + " appel(s) " + period + ". Les appels bloqués et renvoyés comptent dans le total, pas dans le taux de réponse.";
    }

    /// <summary>
    /// Keeps at most 6 items. Bar widths scale to 220 px for the largest item with a 4 px floor, so
    /// with a max of 12, an item of 3 gets 55 px.
    /// </summary>
    private static void FillRank(System.Windows.Controls.ItemsControl list, System.Windows.Controls.TextBlock empty, System.Collections.Generic.IEnumerable<RankItem> items, bool byOrder = false)
    {
        System.Collections.Generic.List<RankItem> top = (byOrder ? items.OrderBy(i => i.Order) : items.OrderByDescending(i => i.Count)).Take(6).ToList();
        int max = (top.Count == 0) ? 1 : top.Max(i => i.Count);
        foreach (RankItem item in top)
        {
            item.BarWidth = System.Math.Max(4, 220.0 * item.Count / max);
        }
        list.ItemsSource = top;
        empty.Visibility = (top.Count == 0) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Marks the wheel event handled and re-raises a copy on the visual parent, with the original
    /// sender as Source, so the wheel keeps travelling upward from the parent. Already-handled
    /// events are ignored.
    /// </summary>
    private void OnChartMouseWheel(object? sender, MouseWheelEventArgs e)
    {
        if ((sender is not DependencyObject child) || e.Handled)
        {
            return;
        }
        e.Handled = true;
        (System.Windows.Media.VisualTreeHelper.GetParent(child) as System.Windows.UIElement)?.RaiseEvent(
            new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = System.Windows.UIElement.MouseWheelEvent,
                Source = sender
            });
    }

    /// <summary>
    /// Under a minute shows seconds; otherwise seconds are dropped: 125 gives "2 min" and 3725
    /// gives "1 h 02", with hours taken from the whole total so they can exceed 24.
    /// </summary>
    private static string FormatDuration(int seconds)
    {
        if (seconds < 60)
        {
            return seconds + " s";
        }
        System.TimeSpan time = System.TimeSpan.FromSeconds(seconds);
        return (time.TotalHours >= 1)
            ? (int)time.TotalHours + " h " + time.Minutes.ToString("00")
            : time.Minutes + " min";
    }

    private void OnPeriodChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (this._ready)
        {
            this.Reload();
        }
    }

    private void OnProClick(object sender, System.Windows.RoutedEventArgs e)
    {
        ProRequested?.Invoke();
    }

    /// <summary>
    /// The button is disabled while the trial request is awaited. Reload then refreshes the lock
    /// overlay and buttons from the new license state.
    /// </summary>
    private async void OnTrialClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is Button trialButton1)
        {
            trialButton1.IsEnabled = false;
        }
        TelephoneSip.Licensing.LicenseResult result = await this._license.StartTrialAsync();
        if (sender is Button trialButton2)
        {
            trialButton2.IsEnabled = true;
        }
        MessageWindow.Info(System.Windows.Window.GetWindow(this), result.Ok ? "Essai activé" : "Essai impossible", result.Message, !result.Ok);
        this.Reload();
    }

    /// <summary>
    /// Writes one row per local day that has calls, from the cached period records, separated by
    /// semicolons. The UTF8Encoding(true) argument prepends a byte-order mark. Write failures are
    /// reported in CountText instead of being thrown.
    /// </summary>
    private void OnExportClick(object sender, System.Windows.RoutedEventArgs e)
    {
        Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
        dialog.Filter = "Fichier CSV (*.csv)|*.csv";
        dialog.FileName = "allodesk-statistiques-" + System.DateTime.Today.ToString("yyyy-MM-dd") + ".csv";
        if (!dialog.ShowDialog(System.Windows.Window.GetWindow(this)).GetValueOrDefault())
        {
            return;
        }
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        builder.AppendLine("Jour;Appels;Entrants;Sortants;Manques;Repondus;Duree totale (s)");
        foreach (System.Linq.IGrouping<System.DateTime, TelephoneSip.Data.CallRecord> day in from g in this._records.GroupBy(r => r.StartedAt.LocalDateTime.Date)
                                                                    orderby g.Key
                                                                    select g)
        {
            builder.Append(day.Key.ToString("dd/MM/yyyy")).Append(';')
                .Append(day.Count()).Append(';').Append(day.Count(r => r.CallType == "entrant")).Append(';')
                .Append(day.Count(r => r.CallType == "sortant")).Append(';').Append(day.Count(r => r.IsMissed)).Append(';')
                .Append(day.Count(r => r.Status == "repondu")).Append(';')
                .Append(day.Where(r => r.AnsweredAt.HasValue).Sum(r => r.DurationSeconds)).AppendLine();
        }
        try
        {
            System.IO.File.WriteAllText(dialog.FileName, builder.ToString(), new System.Text.UTF8Encoding(true));
            CountText.Text = "Export enregistré : " + dialog.FileName;
        }
        catch (System.Exception ex)
        {
            CountText.Text = "Export impossible : " + ex.Message;
        }
    }
}
