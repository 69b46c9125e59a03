using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using TelephoneSip.Data;

namespace TelephoneSip.Core;

/// <summary>Suivi du temps : calcul des lignes à facturer, mise en forme des durées et montants, exports.</summary>
public static class TimeTracking
{
    private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");

    private static readonly string[] Headers =
        ["Date", "Client", "Numéro", "Dossier", "Durée réelle", "Minutes facturées", "Taux horaire", "Montant", "Facturable", "Note"];

    /// <summary>
    /// Une ligne par appel. Taux : celui du dossier, sinon celui du contact, sinon le taux par défaut ;
    /// minutes : la durée retenue (sinon la durée réelle) passée par les règles d'arrondi et de minimum.
    /// </summary>
    public static List<TimeEntry> Build(IEnumerable<CallRecord> records, IReadOnlyDictionary<string, double> caseRates, BillingRules rules)
    {
        var entries = new List<TimeEntry>();
        foreach (var record in records)
        {
            var contact = ContactDirectory.FindContact(record.CallerNumber);
            var caseName = (record.CaseName ?? contact?.CaseName ?? "").Trim();
            var rate = caseName.Length > 0 && caseRates.TryGetValue(caseName, out var caseRate) ? caseRate
                : contact?.HourlyRate ?? rules.DefaultRate;
            var minutes = rules.BilledMinutes(record.AdjustedSeconds ?? record.DurationSeconds);
            entries.Add(new TimeEntry(record)
            {
                ClientText = record.DisplayText,
                Case = caseName,
                RealSeconds = record.DurationSeconds,
                BilledMinutes = minutes,
                Rate = rate,
                Amount = Math.Round(minutes * rate / 60.0, 2, MidpointRounding.AwayFromZero),
                Billable = record.Billable,
            });
        }
        return entries;
    }

    /// <summary>« 45 min », « 1 h 05 ».</summary>
    public static string FormatMinutes(int minutes) =>
        minutes < 60 ? $"{minutes} min" : $"{minutes / 60} h {minutes % 60:00}";

    /// <summary>« 1 234,50 € ».</summary>
    public static string FormatEuros(double amount) => amount.ToString("N2", French) + " €";

    /// <summary>« 42 s », « 2 min 05 s », « 1 h 02 min ».</summary>
    public static string FormatSeconds(int seconds)
    {
        var d = TimeSpan.FromSeconds(Math.Max(0, seconds));
        if (d.TotalHours >= 1) return $"{(int)d.TotalHours} h {d.Minutes:00} min";
        return d.TotalMinutes >= 1 ? $"{d.Minutes} min {d.Seconds:00} s" : $"{d.Seconds} s";
    }

    /// <summary>Export CSV pour Excel en français : « ; » entre les champs, UTF-8 avec BOM.</summary>
    public static void ExportCsv(string path, IEnumerable<TimeEntry> entries)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(";", Headers));
        foreach (var e in entries)
            sb.AppendLine(string.Join(";", Row(e).Select(v => Csv(v switch
            {
                double d => d.ToString("0.##", French),
                bool b => b ? "oui" : "non",
                DateTime t => t.ToString("dd/MM/yyyy HH:mm", French),
                _ => Convert.ToString(v, French),
            }))));
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    /// <summary>Export en classeur Excel (.xlsx), une feuille « Temps » aux colonnes du CSV.</summary>
    public static void ExportXlsx(string path, IEnumerable<TimeEntry> entries)
    {
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Temps");
        for (var c = 0; c < Headers.Length; c++) sheet.Cell(1, c + 1).Value = Headers[c];
        sheet.Row(1).Style.Font.Bold = true;
        var r = 2;
        foreach (var e in entries)
        {
            var values = Row(e);
            for (var c = 0; c < values.Length; c++)
                sheet.Cell(r, c + 1).Value = values[c] switch
                {
                    double d => d,
                    int i => i,
                    bool b => b ? "oui" : "non",
                    DateTime t => t,
                    var v => (string?)v ?? "",
                };
            r++;
        }
        sheet.Column(1).Style.DateFormat.Format = "dd/mm/yyyy hh:mm";
        book.SaveAs(path);
    }

    private static object?[] Row(TimeEntry e) =>
    [
        e.Record.StartedAt.LocalDateTime, e.ClientText, e.Record.NumberText, e.Case, FormatSeconds(e.RealSeconds),
        e.BilledMinutes, e.Rate, e.Amount, e.Billable, e.Record.Notes,
    ];

    /// <summary>Valeur entre guillemets, « " » doublé, retours à la ligne en espaces ; une formule en tête est neutralisée.</summary>
    private static string Csv(string? value)
    {
        var s = (value ?? "").Replace("\r", " ").Replace("\n", " ");
        if (s.Length > 0 && s[0] is '=' or '+' or '-' or '@') s = "'" + s;
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}
