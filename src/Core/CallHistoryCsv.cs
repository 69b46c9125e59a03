using System.Text;
using TelephoneSip.Data;

namespace TelephoneSip.Core;

/// <summary>Export CSV des appels affichés par la page « Appels » (format Excel français).</summary>
public static class CallHistoryCsv
{
    /// <summary>Les appels au format CSV, en-tête compris.</summary>
    public static string Export(IEnumerable<CallRecord> calls)
    {
        var sb = new StringBuilder();
        sb.AppendLine("N°;Date;Début;Réponse;Fin;Durée;Nom;Numéro;Numéro appelé;Type;Statut;Note");
        foreach (var r in calls)
        {
            sb.AppendLine(string.Join(";",
                r.Id.ToString(),
                r.DateText,
                r.StartText,
                r.AnswerText,
                r.EndText,
                r.DurationText,
                Csv(r.ContactName, freeText: true),
                Csv(r.NumberText, freeText: false),
                Csv(r.CalledLabel, freeText: true),
                Csv(r.TypeText, freeText: false),
                Csv(r.StatusText, freeText: false),
                Csv(r.Notes, freeText: true)));
        }

        return sb.ToString();
    }

    /// <summary>
    /// CSV Excel FR : valeurs toujours entre guillemets, `"` doublé, retours à
    /// la ligne → espace. Dans les textes libres, une formule en tête
    /// (=, +, -, @) est neutralisée par une apostrophe.
    /// </summary>
    private static string Csv(string? value, bool freeText)
    {
        string s = (value ?? "").Replace("\r", " ").Replace("\n", " ");
        // Only free-text columns get the apostrophe guard, so a number such as -5 keeps its form
        // in the number and label columns. For example, =SUM(A1) becomes '=SUM(A1) before quoting.
        if (freeText && s.Length > 0 && s[0] is '=' or '+' or '-' or '@')
            s = "'" + s;
        // Doubling quotes keeps a value inside one field. a"b is written as "a""b", and an empty
        // or null value is written as "".
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}
