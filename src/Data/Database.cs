using Microsoft.Data.Sqlite;
using TelephoneSip.Logging;

namespace TelephoneSip.Data;

/// <summary>
/// Base SQLite. Le schéma évolue par migrations numérotées dans la pragma
/// <c>user_version</c> : chaque migration s'applique dans une transaction,
/// dans l'ordre.
/// </summary>
public sealed class Database
{
    /// <summary>
    /// Built once from the path alone, so every connection from Open targets the same file with the
    /// builder's default settings: read-write, and the file is created if absent.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Used only to record each migration step that Initialize commits.
    /// </summary>
    private readonly FileLog _log;

    /// <summary>
    /// No file access happens here; the database file is first touched by Open.
    /// </summary>
    public Database(string path, FileLog log)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
        _log = log;
    }

    /// <summary>
    /// Each call returns a distinct, already opened connection that nothing in this class caches or
    /// reuses. The caller must dispose it, as Initialize does with using.
    /// </summary>
    public SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Brings the file up to the last script. A file at version 17 gets scripts 18 through 24
    /// applied in order, one transaction each. A new, empty file reports 0 and gets all 24. A file
    /// already at 24 or higher is left untouched, with no error and nothing logged.
    /// </summary>
    public void Initialize()
    {
        using var connection = Open();
        long current;
        using (var versionCommand = connection.CreateCommand())
        {
            versionCommand.CommandText = "PRAGMA user_version;";
            current = Convert.ToInt64(versionCommand.ExecuteScalar() ?? 0L);
        }
        // The array is indexed by version minus one, so a script's position is its version number.
        // A file records only how many scripts it has run, so moving, removing or inserting an
        // entry before the end would make existing files skip or rerun scripts. New schema changes
        // go after the last entry.
        for (var version = current + 1; version <= Migrations.Length; version++)
        {
            // One transaction per script. If a statement fails, the transaction is disposed
            // without Commit, which rolls back that script's changes and its version bump. The
            // exception then leaves Initialize, and the next run starts again from the same
            // version.
            using var transaction = connection.BeginTransaction();
            // Scripts 20 to 22 also copy existing data. Script 20 copies an address row when any
            // of the address, postal code or city is non-blank. Script 21 derives company number
            // keys by trimming, removing spaces, dots and dashes, then replacing "+33" with "0",
            // so "+33 6 12 34 56 78" becomes "0612345678". Script 22 gives a contact's website
            // position 0 and its linkedin position 1.
            using var command = connection.CreateCommand();
            // The command is bound to the transaction so that its statements run inside it.
            command.Transaction = transaction;
            command.CommandText = Migrations[version - 1] + $" PRAGMA user_version = {version};";
            // Runs every statement of the multi-statement text in order. Script 19 splits each
            // trimmed name at its first space: " A B C " gives first name "A" and last name "B C",
            // while a single word "C" gives a NULL first name and last name "C". Script 19 creates
            // one company per case-insensitive trimmed name and links contacts back by the same
            // comparison. It labels a number "mobile" when its key starts with 06 or 07, and
            // "direct" otherwise.
            command.ExecuteNonQuery();
            // Only after this point are the script's changes and its new user_version durable
            // together. A crash before Commit leaves the file at the previous version.
            transaction.Commit();
            // Logged after Commit, so each message marks a version that is stored in the file.
            _log.Info("Base", $"Schéma SQLite migré en version {version}.");
        }
    }

    // Toutes les colonnes ajoutées restent nullables ou ont un défaut.
    private static readonly string[] Migrations =
    [
        // →1 : journal des appels.
        """
        CREATE TABLE calls (
                id               INTEGER PRIMARY KEY AUTOINCREMENT,
                sip_call_id      TEXT,
                caller_number    TEXT    NOT NULL,
                caller_name      TEXT,
                call_date        TEXT    NOT NULL,
                started_at       TEXT    NOT NULL,
                answered_at      TEXT,
                ended_at         TEXT,
                duration_seconds INTEGER NOT NULL DEFAULT 0,
                call_type        TEXT    NOT NULL DEFAULT 'entrant',
                status           TEXT    NOT NULL DEFAULT 'en_cours'
              );
              CREATE INDEX ix_calls_call_date ON calls (call_date);
        """,
        // →2 : notes sur l'appel + carnet de numéros (contacts).
        """
        ALTER TABLE calls ADD COLUMN notes TEXT;
              CREATE TABLE contacts (
                id         INTEGER PRIMARY KEY AUTOINCREMENT,
                name       TEXT NOT NULL,
                number     TEXT NOT NULL,
                number_key TEXT NOT NULL
              );
              CREATE INDEX ix_contacts_number_key ON contacts (number_key);
        """,
        // →3 : contact favori.
        "ALTER TABLE contacts ADD COLUMN favorite INTEGER NOT NULL DEFAULT 0;",
        // →4 : numéro appelé.
        "ALTER TABLE calls ADD COLUMN called_number TEXT;",
        // →5 : liste des numéros bloqués.
        """
        CREATE TABLE blocked_numbers (
                id         INTEGER PRIMARY KEY AUTOINCREMENT,
                number     TEXT NOT NULL,
                number_key TEXT NOT NULL,
                name       TEXT,
                blocked_at TEXT NOT NULL
              );
              CREATE UNIQUE INDEX ix_blocked_number_key ON blocked_numbers (number_key);
        """,
        // →6 : chemin de l'enregistrement de l'appel.
        "ALTER TABLE calls ADD COLUMN recording_path TEXT;",
        // →7 : messagerie vocale — message écouté ou non, 1 par défaut.
        "ALTER TABLE calls ADD COLUMN voicemail_heard INTEGER NOT NULL DEFAULT 1;",
        // →8 : libellé de ligne de l'appel.
        "ALTER TABLE calls ADD COLUMN line_label TEXT;",
        // →9 : épinglage et niveau de priorité de la note de l'appel.
        """
        ALTER TABLE calls ADD COLUMN note_pinned INTEGER NOT NULL DEFAULT 0;
              ALTER TABLE calls ADD COLUMN note_level TEXT;
        """,
        // →10 : facturation — entreprise, dossier et taux horaire du contact ;
        // dossier, facturable et durée ajustée de l'appel ; taux horaire par
        // dossier.
        """
        ALTER TABLE contacts ADD COLUMN company TEXT;
              ALTER TABLE contacts ADD COLUMN case_name TEXT;
              ALTER TABLE contacts ADD COLUMN hourly_rate REAL;
              ALTER TABLE calls ADD COLUMN case_name TEXT;
              ALTER TABLE calls ADD COLUMN billable INTEGER NOT NULL DEFAULT 1;
              ALTER TABLE calls ADD COLUMN adjusted_seconds INTEGER;
              CREATE TABLE case_rates (
                name        TEXT PRIMARY KEY COLLATE NOCASE,
                hourly_rate REAL NOT NULL
              );
        """,
        // →11 : SMS — statut et texte du message.
        "ALTER TABLE calls ADD COLUMN sms_status TEXT;\n              ALTER TABLE calls ADD COLUMN sms_text TEXT;",
        // →12 : fiche contact élargie — adresse postale et annotation.
        """
        ALTER TABLE contacts ADD COLUMN address TEXT;
              ALTER TABLE contacts ADD COLUMN postal_code TEXT;
              ALTER TABLE contacts ADD COLUMN city TEXT;
              ALTER TABLE contacts ADD COLUMN country TEXT;
              ALTER TABLE contacts ADD COLUMN annotation TEXT;
        """,
        // →13 : IA locale — transcription, résumé, statut du traitement et
        // sa date.
        """
        ALTER TABLE calls ADD COLUMN transcript TEXT;
              ALTER TABLE calls ADD COLUMN summary TEXT;
              ALTER TABLE calls ADD COLUMN ai_status TEXT;
              ALTER TABLE calls ADD COLUMN ai_at TEXT;
        """,
        // →14 : source d'un contact synchronisé, son id distant et son email.
        """
        ALTER TABLE contacts ADD COLUMN source TEXT;
              ALTER TABLE contacts ADD COLUMN external_id TEXT;
              ALTER TABLE contacts ADD COLUMN email TEXT;
              CREATE INDEX ix_contacts_source ON contacts (source, external_id);
        """,
        // →15 : dates de création et de modification du contact.
        "ALTER TABLE contacts ADD COLUMN created_at TEXT;\n              ALTER TABLE contacts ADD COLUMN updated_at TEXT;",
        // →16 : To Do — listes de tâches (todo_lists) et tâches (todo_tasks,
        // rattachées à une liste par list_id).
        """
        CREATE TABLE todo_lists (
                id         INTEGER PRIMARY KEY AUTOINCREMENT,
                name       TEXT NOT NULL,
                color      TEXT,
                position   INTEGER NOT NULL DEFAULT 0,
                created_at TEXT NOT NULL
              );
              CREATE TABLE todo_tasks (
                id           INTEGER PRIMARY KEY AUTOINCREMENT,
                list_id      INTEGER,
                title        TEXT NOT NULL,
                description  TEXT,
                priority     INTEGER NOT NULL DEFAULT 2,
                status       TEXT NOT NULL DEFAULT 'todo',
                created_at   TEXT NOT NULL,
                updated_at   TEXT NOT NULL,
                due_at       TEXT,
                remind_at    TEXT,
                reminded_at  TEXT,
                completed_at TEXT,
                recurrence   TEXT NOT NULL DEFAULT 'none',
                position     INTEGER NOT NULL DEFAULT 0,
                archived     INTEGER NOT NULL DEFAULT 0,
                deleted_at   TEXT,
                tags         TEXT,
                checklist    TEXT,
                attachments  TEXT
              );
              CREATE INDEX ix_todo_tasks_list ON todo_tasks (list_id);
              CREATE INDEX ix_todo_tasks_due ON todo_tasks (due_at);
        """,
        // →17 : rappel de la tâche.
        """
        ALTER TABLE todo_tasks ADD COLUMN reminder TEXT;
        """,
        // →18 : suppression de la colonne tags des tâches.
        """
        ALTER TABLE todo_tasks DROP COLUMN tags;
        """,
        // →19 : fiches entreprise — entreprises, numéros et emails multiples
        // des contacts, types de relation, identité et consentement. Les
        // contacts existants sont répartis (prénom/nom, entreprise, numéro,
        // email).
        """
        CREATE TABLE companies (
                id           INTEGER PRIMARY KEY AUTOINCREMENT,
                name         TEXT NOT NULL,
                siret        TEXT,
                vat          TEXT,
                website      TEXT,
                phone        TEXT,
                address      TEXT,
                address2     TEXT,
                postal_code  TEXT,
                city         TEXT,
                country      TEXT,
                email_domain TEXT,
                logo_path    TEXT,
                logo_checked TEXT,
                annotation   TEXT,
                created_at   TEXT,
                updated_at   TEXT,
                created_by   TEXT,
                updated_by   TEXT
              );
              CREATE TABLE contact_numbers (
                id         INTEGER PRIMARY KEY AUTOINCREMENT,
                contact_id INTEGER NOT NULL,
                label      TEXT NOT NULL DEFAULT 'mobile',
                number     TEXT NOT NULL,
                number_key TEXT NOT NULL,
                position   INTEGER NOT NULL DEFAULT 0
              );
              CREATE INDEX ix_contact_numbers_contact ON contact_numbers (contact_id);
              CREATE INDEX ix_contact_numbers_key ON contact_numbers (number_key);
              CREATE TABLE contact_emails (
                id         INTEGER PRIMARY KEY AUTOINCREMENT,
                contact_id INTEGER NOT NULL,
                label      TEXT NOT NULL DEFAULT 'pro',
                email      TEXT NOT NULL,
                position   INTEGER NOT NULL DEFAULT 0
              );
              CREATE INDEX ix_contact_emails_contact ON contact_emails (contact_id);
              CREATE TABLE relation_types (
                id       INTEGER PRIMARY KEY AUTOINCREMENT,
                name     TEXT NOT NULL,
                color    TEXT,
                position INTEGER NOT NULL DEFAULT 0
              );
              INSERT INTO relation_types (name, color, position)
                VALUES ('Client', '#1E9E5A', 0), ('Prospect', '#1036C6', 1),
                       ('Fournisseur', '#D9822B', 2), ('Partenaire', '#7C3AED', 3);
              ALTER TABLE contacts ADD COLUMN first_name TEXT;
              ALTER TABLE contacts ADD COLUMN last_name TEXT;
              ALTER TABLE contacts ADD COLUMN job_title TEXT;
              ALTER TABLE contacts ADD COLUMN company_id INTEGER;
              ALTER TABLE contacts ADD COLUMN relation_type TEXT;
              ALTER TABLE contacts ADD COLUMN consent TEXT;
              ALTER TABLE contacts ADD COLUMN consent_at TEXT;
              ALTER TABLE contacts ADD COLUMN address2 TEXT;
              ALTER TABLE contacts ADD COLUMN linkedin TEXT;
              ALTER TABLE contacts ADD COLUMN website TEXT;
              ALTER TABLE contacts ADD COLUMN language TEXT;
              ALTER TABLE contacts ADD COLUMN photo_path TEXT;
              ALTER TABLE contacts ADD COLUMN created_by TEXT;
              ALTER TABLE contacts ADD COLUMN updated_by TEXT;
              UPDATE contacts SET
                first_name = CASE WHEN instr(trim(name), ' ') > 0 THEN substr(trim(name), 1, instr(trim(name), ' ') - 1) ELSE NULL END,
                last_name  = CASE WHEN instr(trim(name), ' ') > 0 THEN substr(trim(name), instr(trim(name), ' ') + 1) ELSE trim(name) END;
              INSERT INTO companies (name, created_at, updated_at)
                SELECT min(trim(company)), min(created_at), max(updated_at) FROM contacts
                WHERE company IS NOT NULL AND trim(company) <> '' GROUP BY lower(trim(company));
              UPDATE contacts SET company_id = (SELECT id FROM companies WHERE lower(companies.name) = lower(trim(contacts.company)))
                WHERE company IS NOT NULL AND trim(company) <> '';
              INSERT INTO contact_numbers (contact_id, label, number, number_key, position)
                SELECT id, CASE WHEN number_key LIKE '06%' OR number_key LIKE '07%' THEN 'mobile' ELSE 'direct' END, number, number_key, 0
                FROM contacts WHERE trim(number) <> '';
              INSERT INTO contact_emails (contact_id, label, email, position)
                SELECT id, 'pro', trim(email), 0 FROM contacts WHERE email IS NOT NULL AND trim(email) <> '';
        """,
        // →20 : adresses multi-libellées des contacts et entreprises, avec
        // reprise des adresses existantes.
        """
        CREATE TABLE addresses (
                id          INTEGER PRIMARY KEY AUTOINCREMENT,
                owner_type  TEXT NOT NULL,
                owner_id    INTEGER NOT NULL,
                label       TEXT NOT NULL DEFAULT 'main',
                address     TEXT,
                address2    TEXT,
                postal_code TEXT,
                city        TEXT,
                country     TEXT,
                position    INTEGER NOT NULL DEFAULT 0
              );
              CREATE INDEX ix_addresses_owner ON addresses (owner_type, owner_id);
              INSERT INTO addresses (owner_type, owner_id, label, address, address2, postal_code, city, country, position)
                SELECT 'contact', id, 'main', address, address2, postal_code, city, country, 0 FROM contacts
                WHERE coalesce(trim(address), '') <> '' OR coalesce(trim(postal_code), '') <> '' OR coalesce(trim(city), '') <> '';
              INSERT INTO addresses (owner_type, owner_id, label, address, address2, postal_code, city, country, position)
                SELECT 'company', id, 'main', address, address2, postal_code, city, country, 0 FROM companies
                WHERE coalesce(trim(address), '') <> '' OR coalesce(trim(postal_code), '') <> '' OR coalesce(trim(city), '') <> '';
        """,
        // →21 : numéros d'entreprise multi-libellés et rattachement multiple
        // contact/entreprise, avec reprise du téléphone et de
        // contacts.company_id existants.
        """
        CREATE TABLE company_numbers (
                id         INTEGER PRIMARY KEY AUTOINCREMENT,
                company_id INTEGER NOT NULL,
                label      TEXT NOT NULL DEFAULT 'standard',
                number     TEXT NOT NULL,
                number_key TEXT NOT NULL,
                position   INTEGER NOT NULL DEFAULT 0
              );
              CREATE INDEX ix_company_numbers_company ON company_numbers (company_id);
              CREATE INDEX ix_company_numbers_key ON company_numbers (number_key);
              INSERT INTO company_numbers (company_id, label, number, number_key, position)
                SELECT id, 'standard', trim(phone), replace(replace(replace(replace(trim(phone), ' ', ''), '.', ''), '-', ''), '+33', '0'), 0 FROM companies WHERE coalesce(trim(phone), '') <> '';
              CREATE TABLE contact_companies (
                id         INTEGER PRIMARY KEY AUTOINCREMENT,
                contact_id INTEGER NOT NULL,
                company_id INTEGER NOT NULL,
                position   INTEGER NOT NULL DEFAULT 0
              );
              CREATE INDEX ix_contact_companies_contact ON contact_companies (contact_id);
              CREATE INDEX ix_contact_companies_company ON contact_companies (company_id);
              INSERT INTO contact_companies (contact_id, company_id, position) SELECT id, company_id, 0 FROM contacts WHERE company_id IS NOT NULL;
        """,
        // →22 : liens web multi-libellés des contacts et entreprises, avec
        // reprise des colonnes website/linkedin.
        """
        CREATE TABLE links (
                id         INTEGER PRIMARY KEY AUTOINCREMENT,
                owner_type TEXT NOT NULL,
                owner_id   INTEGER NOT NULL,
                label      TEXT NOT NULL DEFAULT 'web',
                url        TEXT NOT NULL,
                position   INTEGER NOT NULL DEFAULT 0
              );
              CREATE INDEX ix_links_owner ON links (owner_type, owner_id);
              INSERT INTO links (owner_type, owner_id, label, url, position) SELECT 'contact', id, 'web', trim(website), 0 FROM contacts WHERE coalesce(trim(website), '') <> '';
              INSERT INTO links (owner_type, owner_id, label, url, position) SELECT 'contact', id, 'linkedin', trim(linkedin), 1 FROM contacts WHERE coalesce(trim(linkedin), '') <> '';
              INSERT INTO links (owner_type, owner_id, label, url, position) SELECT 'company', id, 'web', trim(website), 0 FROM companies WHERE coalesce(trim(website), '') <> '';
        """,
        // →23 : entreprise favorite.
        "ALTER TABLE companies ADD COLUMN favorite INTEGER NOT NULL DEFAULT 0;",
        // →24 : courriel principal d'entreprise.
        "ALTER TABLE companies ADD COLUMN email TEXT;",
    ];
}
