using System.Globalization;
using Microsoft.Data.Sqlite;
using TelephoneSip.Core;

namespace TelephoneSip.Data;

/// <summary>
/// Journal des appels (table <c>calls</c>) et taux horaires par dossier (table <c>case_rates</c>).
/// Les dates sont stockées en UTC au format aller-retour, pour que l'ordre du texte soit celui du temps.
/// </summary>
public sealed class CallHistoryRepository
{
    /// <summary>Column order sets the reader ordinals in Read: id is 0 and ai_status is 24.</summary>
    private const string Columns =
        "id, caller_number, caller_name, call_date, started_at, answered_at, ended_at, duration_seconds, " +
        "call_type, status, notes, called_number, recording_path, voicemail_heard, line_label, " +
        "note_pinned, note_level, case_name, billable, adjusted_seconds, sms_status, sms_text, " +
        "transcript, summary, ai_status";

    private readonly Database _database;

    public CallHistoryRepository(Database database) => _database = database;

    /// <summary>
    /// Ligne affichée : null pour toutes les lignes, "" pour la ligne principale (sans libellé),
    /// sinon le libellé d'une ligne supplémentaire.
    /// </summary>
    public string? LineFilter { get; set; }

    // ── Écritures ───────────────────────────────────────────────

    public long InsertIncoming(string? sipCallId, string number, string? name, string? calledNumber, DateTimeOffset startedAt, string? lineLabel) =>
        Insert(sipCallId, number, name, calledNumber, startedAt, lineLabel, CallRecord.TypeIncoming);

    public long InsertOutgoing(string number, DateTimeOffset startedAt, string? lineLabel) =>
        Insert(null, number, null, null, startedAt, lineLabel, CallRecord.TypeOutgoing);

    private long Insert(string? sipCallId, string number, string? name, string? calledNumber, DateTimeOffset startedAt, string? lineLabel, string type)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO calls (sip_call_id, caller_number, caller_name, called_number, call_date, started_at, call_type, status, line_label)
            VALUES ($sip, $number, $name, $called, $date, $at, $type, $status, $line);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$sip", Text(sipCallId));
        command.Parameters.AddWithValue("$number", number.Trim());
        command.Parameters.AddWithValue("$name", Text(name));
        command.Parameters.AddWithValue("$called", Text(calledNumber));
        command.Parameters.AddWithValue("$date", DayOf(startedAt));
        command.Parameters.AddWithValue("$at", Format(startedAt));
        command.Parameters.AddWithValue("$type", type);
        command.Parameters.AddWithValue("$status", CallRecord.StatusInProgress);
        command.Parameters.AddWithValue("$line", Text(lineLabel));
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public void MarkAnswered(long id, DateTimeOffset answeredAt) =>
        Execute("UPDATE calls SET answered_at = $at WHERE id = $id;", id, ("$at", Format(answeredAt)));

    /// <summary>Clôt l'appel avec son statut (repondu, manque, refuse, renvoye, non_abouti, repondeur, ferme).</summary>
    public void Close(long id, DateTimeOffset endedAt, int seconds, string status) =>
        Execute("UPDATE calls SET ended_at = $at, duration_seconds = $seconds, status = $status WHERE id = $id;", id,
            ("$at", Format(endedAt)), ("$seconds", seconds), ("$status", status));

    public void UpdateNotes(long id, string notes) =>
        Execute("UPDATE calls SET notes = $notes WHERE id = $id;", id, ("$notes", Text(notes)));

    /// <summary>Résultat de la fenêtre de note : une note null efface la note, son épinglage et son niveau.</summary>
    public void SaveNote(long id, string? note, bool pinned, string? level) =>
        Execute("UPDATE calls SET notes = $notes, note_pinned = $pinned, note_level = $level WHERE id = $id;", id,
            ("$notes", Text(note)), ("$pinned", note != null && pinned ? 1 : 0), ("$level", note == null ? DBNull.Value : Text(level)));

    /// <summary>Facturation de l'appel : dossier (null = celui du contact), durée retenue (null = durée réelle), facturable.</summary>
    public void SaveBilling(long id, string? caseName, int? adjustedSeconds, bool billable) =>
        Execute("UPDATE calls SET case_name = $case, adjusted_seconds = $adjusted, billable = $billable WHERE id = $id;", id,
            ("$case", Text(caseName)), ("$adjusted", (object?)adjustedSeconds ?? DBNull.Value), ("$billable", billable ? 1 : 0));

    /// <summary>Fichier de l'appel ; <paramref name="heard"/> à false marque un message vocal non écouté.</summary>
    public void SetRecording(long id, string? path, bool heard = true) =>
        Execute("UPDATE calls SET recording_path = $path, voicemail_heard = $heard WHERE id = $id;", id,
            ("$path", Text(path)), ("$heard", heard ? 1 : 0));

    /// <summary>Marque un message vocal écouté (ou de nouveau non écouté).</summary>
    public void SetHeard(long id, bool heard) =>
        Execute("UPDATE calls SET voicemail_heard = $heard WHERE id = $id;", id, ("$heard", heard ? 1 : 0));

    public void SetSms(long id, string status, string text) =>
        Execute("UPDATE calls SET sms_status = $status, sms_text = $text WHERE id = $id;", id,
            ("$status", status), ("$text", Text(text)));

    /// <summary>Résultat de l'IA : un JSON null garde la colonne, "" la vide.</summary>
    public void SetAi(long id, string status, string? transcriptJson, string? summaryJson) =>
        Execute("""
            UPDATE calls SET ai_status = $status, ai_at = $at,
              transcript = CASE WHEN $transcript IS NULL THEN transcript ELSE NULLIF($transcript, '') END,
              summary = CASE WHEN $summary IS NULL THEN summary ELSE NULLIF($summary, '') END
            WHERE id = $id;
            """, id, ("$status", status), ("$at", Format(DateTimeOffset.Now)),
            ("$transcript", (object?)transcriptJson ?? DBNull.Value), ("$summary", (object?)summaryJson ?? DBNull.Value));

    public void ClearAi(long id) =>
        Execute("UPDATE calls SET transcript = NULL, summary = NULL, ai_status = NULL, ai_at = NULL WHERE id = $id;", id);

    /// <summary>Efface les transcriptions et résumés de plus de <paramref name="days"/> jours.</summary>
    public void PurgeAi(int days) =>
        Execute("UPDATE calls SET transcript = NULL, summary = NULL, ai_status = NULL, ai_at = NULL WHERE ai_at < $cutoff;", 0,
            ("$cutoff", Format(DateTimeOffset.Now.AddDays(-days))));

    /// <summary>Message vocal récupéré chez l'opérateur : un appel entrant au répondeur, non écouté.</summary>
    public void ImportVoicemail(string number, DateTimeOffset date, int duration, string? lineLabel, string path)
    {
        var id = Insert(null, number, null, null, date, lineLabel, CallRecord.TypeIncoming);
        Close(id, date.AddSeconds(duration), duration, CallRecord.StatusVoicemail);
        SetRecording(id, path, heard: false);
    }

    /// <summary>Clôt les appels restés « en cours » après une fin brutale ; renvoie leur nombre.</summary>
    public int CloseDanglingRecords()
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // An answered call counts as answered, an unanswered one as missed (incoming) or not
        // connected (outgoing). The length is unknown, so it stays 0.
        command.CommandText = """
            UPDATE calls SET ended_at = COALESCE(ended_at, answered_at, started_at),
              status = CASE WHEN answered_at IS NOT NULL THEN $answered WHEN call_type = $outgoing THEN $notConnected ELSE $missed END
            WHERE status = $inProgress;
            """;
        command.Parameters.AddWithValue("$answered", CallRecord.StatusAnswered);
        command.Parameters.AddWithValue("$outgoing", CallRecord.TypeOutgoing);
        command.Parameters.AddWithValue("$notConnected", CallRecord.StatusNotConnected);
        command.Parameters.AddWithValue("$missed", CallRecord.StatusMissed);
        command.Parameters.AddWithValue("$inProgress", CallRecord.StatusInProgress);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Retire des notes le résumé IA qui y était autrefois ajouté (à partir de sa ligne « 🤖 Résumé ») ;
    /// renvoie le nombre de notes modifiées.
    /// </summary>
    public int StripSummariesFromNotes()
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE calls SET notes = NULLIF(rtrim(substr(notes, 1, instr(notes, $marker) - 1), char(9, 10, 13, 32)), '')
            WHERE instr(notes, $marker) > 0;
            """;
        command.Parameters.AddWithValue("$marker", SummaryMarker);
        return command.ExecuteNonQuery();
    }

    private const string SummaryMarker = "🤖 Résumé";

    /// <summary>Efface tout l'historique des appels ; renvoie le nombre d'appels effacés.</summary>
    public int Clear()
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM calls;";
        return command.ExecuteNonQuery();
    }

    /// <summary>Taux horaire d'un dossier ; null le supprime.</summary>
    public void SetCaseRate(string caseName, double? rate)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = rate is null
            ? "DELETE FROM case_rates WHERE name = $name;"
            : "INSERT INTO case_rates (name, hourly_rate) VALUES ($name, $rate) ON CONFLICT(name) DO UPDATE SET hourly_rate = excluded.hourly_rate;";
        command.Parameters.AddWithValue("$name", caseName.Trim());
        command.Parameters.AddWithValue("$rate", (object?)rate ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    // ── Lectures ────────────────────────────────────────────────

    public CallRecord? Get(long id) =>
        Query("id = $id", 1, false, Newest, ("$id", id)).FirstOrDefault();

    public List<CallRecord> GetRecent(int max) => Query("", max, true, Newest);

    /// <summary>Appels enregistrés (hors messages vocaux, qui ont leur page).</summary>
    public List<CallRecord> GetRecordings(int max) =>
        Query("recording_path IS NOT NULL AND status <> $voicemail", max, true, Newest, ("$voicemail", CallRecord.StatusVoicemail));

    /// <summary>Messages vocaux déposés au répondeur.</summary>
    public List<CallRecord> GetVoicemails(int max) =>
        Query("recording_path IS NOT NULL AND status = $voicemail", max, true, Newest, ("$voicemail", CallRecord.StatusVoicemail));

    /// <summary>Appels annotés.</summary>
    public List<CallRecord> GetWithNotes(int max) =>
        Query("notes IS NOT NULL AND trim(notes) <> ''", max, true, Newest);

    /// <summary>Appels qui portent une transcription ou un résumé.</summary>
    public List<CallRecord> GetTranscribed(int max) =>
        Query("transcript IS NOT NULL OR summary IS NOT NULL", max, false, Newest);

    /// <summary>Appels depuis une date ; <paramref name="allLines"/> ignore le filtre de ligne de l'écran.</summary>
    public List<CallRecord> GetSince(DateTimeOffset since, int max, bool allLines = false) =>
        Query("started_at >= $since", max, !allLines, Newest, ("$since", Format(since)));

    /// <summary>Appels répondus entre deux dates locales (la seconde exclue), du plus ancien au plus récent.</summary>
    public List<CallRecord> GetTalkedBetween(DateTime from, DateTime toExclusive) =>
        Query("status = $answered AND started_at >= $from AND started_at < $to", int.MaxValue, true, "started_at, id",
            ("$answered", CallRecord.StatusAnswered), ("$from", Format(new DateTimeOffset(from))), ("$to", Format(new DateTimeOffset(toExclusive))));

    public Dictionary<string, double> GetCaseRates()
    {
        var rates = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name, hourly_rate FROM case_rates;";
        using var reader = command.ExecuteReader();
        while (reader.Read()) rates[reader.GetString(0)] = reader.GetDouble(1);
        return rates;
    }

    /// <summary>Messages vocaux non écoutés, pour le badge (suit le filtre de ligne).</summary>
    public int CountUnheardVoicemails() => Count(
        "recording_path IS NOT NULL AND status = $voicemail AND voicemail_heard = 0", true);

    /// <summary>Nombre de messages vocaux, d'enregistrements et d'appels transcrits, pour les pages du menu.</summary>
    public (int Voicemails, int Recordings, int Transcribed) CountMenuPages() => (
        Count("recording_path IS NOT NULL AND status = $voicemail", false),
        Count("recording_path IS NOT NULL AND status <> $voicemail", false),
        Count("transcript IS NOT NULL OR summary IS NOT NULL", false));

    /// <summary>
    /// Mémo du correspondant pour l'écran d'appel : sa note épinglée, sinon sa dernière note, et la date
    /// de son dernier appel ; null s'il n'a jamais appelé.
    /// </summary>
    public CallMemo? FindMemo(string number)
    {
        var key = PhoneNumberFormatter.ToKey(number);
        if (key.Length == 0) return null;
        using var connection = _database.Open();
        connection.CreateFunction("number_key", (string? value) => PhoneNumberFormatter.ToKey(value), isDeterministic: true);
        using var command = connection.CreateCommand();
        // The call in progress is left out: it is the one being announced.
        command.CommandText = """
            SELECT notes, note_pinned, note_level, started_at FROM calls
            WHERE number_key(caller_number) = $key AND status <> $inProgress
            ORDER BY (notes IS NOT NULL AND trim(notes) <> '' AND note_pinned <> 0) DESC,
                     (notes IS NOT NULL AND trim(notes) <> '') DESC, started_at DESC, id DESC
            LIMIT 1;
            SELECT max(started_at) FROM calls WHERE number_key(caller_number) = $key AND status <> $inProgress;
            """;
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$inProgress", CallRecord.StatusInProgress);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        var note = reader.IsDBNull(0) || string.IsNullOrWhiteSpace(reader.GetString(0)) ? null : reader.GetString(0);
        var pinned = note != null && reader.GetInt64(1) != 0;
        var level = note == null ? null : Str(reader, 2);
        var noteDate = note == null ? null : Date(reader, 3);
        reader.NextResult();
        reader.Read();
        return new CallMemo(note, pinned, level, noteDate, Date(reader, 0));
    }

    // ── Outils ──────────────────────────────────────────────────

    private const string Newest = "started_at DESC, id DESC";

    private List<CallRecord> Query(string where, int max, bool filtered, string order, params (string Name, object Value)[] parameters)
    {
        var list = new List<CallRecord>();
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {Columns} FROM calls {Where(command, where, filtered)} ORDER BY {order} LIMIT $max;";
        command.Parameters.AddWithValue("$max", max);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        using var reader = command.ExecuteReader();
        while (reader.Read()) list.Add(Read(reader));
        return list;
    }

    private int Count(string where, bool filtered)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT COUNT(*) FROM calls {Where(command, where, filtered)};";
        command.Parameters.AddWithValue("$voicemail", CallRecord.StatusVoicemail);
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>WHERE clause of a read: its condition (may be empty), plus the line filter when it applies.</summary>
    private string Where(SqliteCommand command, string condition, bool filtered)
    {
        var parts = new List<string>();
        if (condition.Length > 0) parts.Add("(" + condition + ")");
        if (filtered && LineFilter is not null)
        {
            parts.Add(LineFilter.Length == 0 ? "line_label IS NULL" : "line_label = $lineFilter");
            command.Parameters.AddWithValue("$lineFilter", LineFilter);
        }
        return parts.Count == 0 ? "" : "WHERE " + string.Join(" AND ", parts);
    }

    private void Execute(string sql, long id, params (string Name, object Value)[] parameters)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", id);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }

    private static CallRecord Read(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt64(0),
        CallerNumber = reader.GetString(1),
        CallerName = Str(reader, 2),
        CallDate = reader.GetString(3),
        StartedAt = Date(reader, 4) ?? default,
        AnsweredAt = Date(reader, 5),
        EndedAt = Date(reader, 6),
        DurationSeconds = reader.GetInt32(7),
        CallType = reader.GetString(8),
        Status = reader.GetString(9),
        Notes = Str(reader, 10),
        CalledNumber = Str(reader, 11),
        RecordingPath = Str(reader, 12),
        VoicemailHeard = reader.GetInt64(13) != 0,
        LineLabel = Str(reader, 14),
        NotePinned = reader.GetInt64(15) != 0,
        NoteLevel = Str(reader, 16),
        CaseName = Str(reader, 17),
        Billable = reader.GetInt64(18) != 0,
        AdjustedSeconds = reader.IsDBNull(19) ? null : reader.GetInt32(19),
        SmsStatus = Str(reader, 20),
        SmsText = Str(reader, 21),
        TranscriptJson = Str(reader, 22),
        SummaryJson = Str(reader, 23),
        AiStatus = Str(reader, 24),
    };

    private static string Format(DateTimeOffset value) => value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    private static string DayOf(DateTimeOffset value) => value.LocalDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static object Text(string? value) => string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();

    private static string? Str(SqliteDataReader reader, int index) => reader.IsDBNull(index) ? null : reader.GetString(index);

    private static DateTimeOffset? Date(SqliteDataReader reader, int index) =>
        !reader.IsDBNull(index) && DateTimeOffset.TryParse(reader.GetString(index), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)
            ? value : null;
}
