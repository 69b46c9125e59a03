/*
 * Checks when a schedule built from app settings or from a line reports itself available, and how
 * typed times are parsed and formatted. Times may be typed as "9:00", "9h30" or "18h"; unreadable
 * start or end values fall back to default hours.
 */
using TelephoneSip.Configuration;
using Xunit;

namespace TelephoneSip.Tests;

/// <summary>Office hours: which moments a line answers, and the times typed in the settings.</summary>
public sealed class AvailabilityScheduleTests
{
    // 2026-03-02 is a Monday.
    [Theory]
    [InlineData("2026-03-02 10:00", true)]
    [InlineData("2026-03-02 08:59", false)]
    [InlineData("2026-03-02 12:30", false)]
    [InlineData("2026-03-02 13:59", false)]
    [InlineData("2026-03-02 14:00", true)]
    [InlineData("2026-03-02 18:00", false)]
    [InlineData("2026-03-04 10:00", false)]
    [InlineData("2026-03-06 17:59", true)]
    [InlineData("2026-03-07 10:00", false)]
    [InlineData("2026-03-08 10:00", false)]
    public void OpenOnWorkingDaysWithinHoursOutsideTheBreak(string when, bool open)
    {
        // "1101100" opens Monday, Tuesday, Thursday and Friday, so the Wednesday case is closed
        // even at 10:00. The end and the break start are exclusive: 18:00 and 12:30 are closed,
        // while 14:00 opens again.
        var settings = new AppSettings
        {
            ScheduleEnabled = true, ScheduleDays = "1101100", ScheduleStart = "9:00", ScheduleEnd = "18h",
            ScheduleBreakStart = "12:30", ScheduleBreakEnd = "14:00",
        };
        Assert.Equal(open, AvailabilitySchedule.FromSettings(settings).IsAvailableAt(DateTime.Parse(when)));
    }

    [Fact]
    public void ALineScheduleFallsBackOnDefaultHoursAndIsOpenWhenOff()
    {
        // "n'importe" and the empty end cannot be parsed, so the schedule keeps 9:00 to 18:00;
        // "0000011" opens only Saturday and Sunday.
        var line = new SipLine { ScheduleEnabled = true, ScheduleDays = "0000011", ScheduleStart = "n'importe", ScheduleEnd = "", ScheduleAction = "forward" };
        var schedule = AvailabilitySchedule.FromLine(line);
        Assert.Equal((new TimeSpan(9, 0, 0), new TimeSpan(18, 0, 0), "forward"), (schedule.Start, schedule.End, schedule.Action));
        Assert.True(schedule.IsAvailableAt(new DateTime(2026, 3, 7, 9, 0, 0)));
        Assert.False(schedule.IsAvailableAt(new DateTime(2026, 3, 2, 10, 0, 0)));

        // With the schedule switched off, the line answers at any hour, even at 3:00 on a day the
        // flags would close.
        line.ScheduleEnabled = false;
        Assert.True(AvailabilitySchedule.FromLine(line).IsAvailableAt(new DateTime(2026, 3, 2, 3, 0, 0)));
    }

    [Theory]
    [InlineData("9:00", "09:00")]
    [InlineData(" 08:05 ", "08:05")]
    [InlineData("9h30", "09:30")]
    [InlineData("14h", "14:00")]
    [InlineData("23:59", "23:59")]
    [InlineData("24:00", null)]
    [InlineData("9:75", null)]
    [InlineData("9", null)]
    [InlineData("midi", null)]
    [InlineData("", null)]
    public void TimesParseAndFormatAsHoursAndMinutes(string text, string? expected)
    {
        // Hours must be 0 to 23 and minutes 0 to 59. A bare hour with neither "h" nor ":" is
        // rejected, while "14h" means 14:00.
        var time = AvailabilitySchedule.ParseTime(text);
        Assert.Equal(expected, time is { } t ? AvailabilitySchedule.Format(t) : null);
    }
}
