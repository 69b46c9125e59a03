/*
 * Builds one day of talked calls in a fresh database and checks TimeTracking.Build's choice of
 * rate, its rounding and its billable flag. It then checks the French duration and euro formatters
 * and the CSV and XLSX exports. BuildDay is the shared fixture: it loads the contact into
 * ContactDirectory before any call is recorded. It sets the case rate after the calls but before
 * Build reads GetCaseRates.
 */
using System.Globalization;
using ClosedXML.Excel;
using TelephoneSip.Core;
using TelephoneSip.Data;
using Xunit;

namespace TelephoneSip.Tests;

/// <summary>Time to bill, as TimeView builds it from the history, the case rates and the billing rules.</summary>
[Collection("AppData")]
public sealed class TimeTrackingTests
{
    private static readonly DateTime Day = new(2026, 3, 2);

    private static List<TimeEntry> BuildDay(BillingRules rules)
    {
        var database = CallHistoryTests.NewDatabase();
        var contacts = new ContactRepository(database);
        // The contact's own rate of 90 applies only where its case has no case rate.
        contacts.Save(new Contact { FirstName = "Jean", LastName = "Dupont", Number = "0612345678", CaseName = "Dossier A", HourlyRate = 90 });
        ContactDirectory.Load(contacts.GetAll());
        var history = new CallHistoryRepository(database);
        var at = new DateTimeOffset(Day.AddHours(9));
        // Contact's case with a case rate; contact's rate for a case without one; default rate for a stranger.
        CallHistoryTests.Closed(history, "+33612345678", at, seconds: 61);
        // The second call gets another case, an adjusted 600 seconds and billable false; its real
        // 30 seconds are kept separately.
        history.SaveBilling(CallHistoryTests.Closed(history, "0612345678", at.AddHours(1), seconds: 30), "Dossier B", 600, billable: false);
        CallHistoryTests.Closed(history, "0799999999", at.AddHours(2), seconds: 3600);
        // The case name is set in lowercase, yet it applies to "Dossier A", so case rates match
        // regardless of letter case.
        history.SetCaseRate("dossier a", 120);
        return TimeTracking.Build(history.GetTalkedBetween(Day, Day.AddDays(1)), history.GetCaseRates(), rules);
    }

    [Fact]
    public void EntriesTakeTheCaseRateThenTheContactsThenTheDefault()
    {
        var entries = BuildDay(new BillingRules { DefaultRate = 60, RoundingMinutes = 5 });

        // A caller who is not a contact is shown by their number, formatted in pairs.
        Assert.Equal(["Jean Dupont", "Jean Dupont", "07 99 99 99 99"], entries.Select(e => e.ClientText));
        Assert.Equal(["Dossier A", "Dossier B", ""], entries.Select(e => e.Case));
        Assert.Equal([120.0, 90, 60], entries.Select(e => e.Rate));
        // 61 s rounds up to 5 min; the adjusted 600 s replaces the real 30 s.
        Assert.Equal([5, 10, 60], entries.Select(e => e.BilledMinutes));
        // Amount is billed minutes times the hourly rate: 5 × 120/60 = 10, 10 × 90/60 = 15, 60 ×
        // 60/60 = 60. A call that is not billable still gets an amount.
        Assert.Equal([10.0, 15, 60], entries.Select(e => e.Amount));
        Assert.Equal([61, 30, 3600], entries.Select(e => e.RealSeconds));
        Assert.Equal([true, false, true], entries.Select(e => e.Billable));
    }

    [Theory]
    [InlineData(45, "45 min", "45 s")]
    [InlineData(65, "1 h 05", "1 min 05 s")]
    [InlineData(3725, "62 h 05", "1 h 02 min")]
    public void DurationsReadAsTheScreenWritesThem(int value, string minutes, string seconds)
    {
        // FormatMinutes reads the value as minutes: 3725 gives 62 h 05. FormatSeconds reads it as
        // seconds and drops the seconds past an hour: 3725 gives 1 h 02 min.
        Assert.Equal(minutes, TimeTracking.FormatMinutes(value));
        Assert.Equal(seconds, TimeTracking.FormatSeconds(value));
    }

    [Fact]
    public void AmountsAreInEurosTheFrenchWay()
    {
        // The separator is read from fr-FR rather than written out, so the test follows whichever
        // character the runtime's culture data uses.
        var group = CultureInfo.GetCultureInfo("fr-FR").NumberFormat.NumberGroupSeparator;
        Assert.Equal($"1{group}234,50 €", TimeTracking.FormatEuros(1234.5));
    }

    [Fact]
    public void ExportsWriteOneRowPerEntryWithItsFigures()
    {
        // Without RoundingMinutes, 61 s bills as 2 minutes, so the first amount is 2 × 120/60 = 4.
        var entries = BuildDay(new BillingRules { DefaultRate = 60 });
        // This note must reach the CSV behind a leading apostrophe, so a spreadsheet does not
        // treat it as a formula, and with its quotes doubled.
        entries[0].Record.Notes = "=1+1 \"devis\"";
        var folder = TestEnvironment.NewFolder();

        TimeTracking.ExportCsv(Path.Combine(folder, "temps.csv"), entries);
        var lines = File.ReadAllLines(Path.Combine(folder, "temps.csv"));
        // One header row plus the three entries.
        Assert.Equal(4, lines.Length);
        Assert.StartsWith("Date;Client;Numéro", lines[0]);
        Assert.Equal("\"02/03/2026 09:00\";\"Jean Dupont\";\"06 12 34 56 78\";\"Dossier A\";\"1 min 01 s\";\"2\";\"120\";\"4\";\"oui\";\"'=1+1 \"\"devis\"\"\"", lines[1]);

        TimeTracking.ExportXlsx(Path.Combine(folder, "temps.xlsx"), entries);
        using var book = new XLWorkbook(Path.Combine(folder, "temps.xlsx"));
        var sheet = book.Worksheet("Temps");
        Assert.Equal("Montant", sheet.Cell(1, 8).GetString());
        Assert.Equal(new DateTime(2026, 3, 2, 9, 0, 0), sheet.Cell(2, 1).GetDateTime());
        // Column 8 holds the amounts as numbers: 4, 15 and 60.
        Assert.Equal([4.0, 15, 60], Enumerable.Range(2, 3).Select(r => sheet.Cell(r, 8).GetDouble()));
        // The second entry, which is not billable, reads "non" in the billable column.
        Assert.Equal("non", sheet.Cell(3, 9).GetString());
    }
}
