/*
 * Keeps clients, projects and time entries in a SQLite database and enforces the timer rules on
 * top of it. The constructor creates or upgrades the schema, and each method then opens its own
 * short-lived connection through Open, so no connection is shared between calls. Reads join
 * entries to their projects and clients, turning stored text rates and UTC tick integers back into
 * decimals and DateTimeOffset values. Entry writes run in a transaction that rejects overlapping
 * times, and can also require the row to still hold previously read values so that a stale edit
 * fails instead of overwriting newer data.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace TorlaRa.Core;

/// <summary>SQLite is the live store.</summary>
public sealed class Store
{
    /// <summary>
    /// Built once in the constructor with the open mode included, so a read-only store opens every
    /// later connection read-only as well.
    /// </summary>
    private readonly string _connectionString;
    public string Path { get; }

    public Store(string path, bool readOnly = false)
    {
        Path = System.IO.Path.GetFullPath(path);
        // Only a writable store creates the parent folder, because ReadWriteCreate can then create
        // the file inside it.
        if (!readOnly) Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path,
            ForeignKeys = true,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate
        }.ToString();
        // Opening here makes an unopenable file fail at construction; a read-only store stops here
        // and never touches the schema.
        using var c = Open();
        if (readOnly) return;
        using var cmd = c.CreateCommand();
        // The unique index is on a constant and covers only rows with a NULL end, so the database
        // itself allows at most one running timer. The CHECK rejects any finished entry that ends
        // before it starts.
        cmd.CommandText = """
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS clients (
                id INTEGER PRIMARY KEY, name TEXT NOT NULL, currency TEXT NOT NULL,
                rate TEXT NOT NULL, archived INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS projects (
                id INTEGER PRIMARY KEY, client_id INTEGER NOT NULL REFERENCES clients(id),
                name TEXT NOT NULL, rate TEXT, billable INTEGER NOT NULL DEFAULT 1, archived INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS entries (
                id INTEGER PRIMARY KEY AUTOINCREMENT, project_id INTEGER NOT NULL REFERENCES projects(id),
                description TEXT NOT NULL, start INTEGER NOT NULL, end INTEGER,
                rate TEXT NOT NULL, currency TEXT NOT NULL, billable INTEGER NOT NULL, invoiced INTEGER NOT NULL DEFAULT 0,
                CHECK (end IS NULL OR end >= start));
            CREATE UNIQUE INDEX IF NOT EXISTS one_running_entry ON entries ((1)) WHERE end IS NULL;
            """;
        cmd.ExecuteNonQuery();
        // Looks at the stored CREATE statement. A table created by the batch above already
        // contains AUTOINCREMENT and takes the else branch. An older entries table without it is
        // rebuilt.
        cmd.CommandText = "SELECT sql FROM sqlite_master WHERE type='table' AND name='entries'";
        if (!((string)cmd.ExecuteScalar()!).Contains("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase))
        {
            // Copy, drop, rename and index creation share one transaction, so a failure leaves the
            // old table in place. The index is created again because dropping the old table also
            // drops its index.
            using var tx = c.BeginTransaction();
            cmd.Transaction = tx;
            cmd.CommandText = """
                CREATE TABLE entries_v2 (
                    id INTEGER PRIMARY KEY AUTOINCREMENT, project_id INTEGER NOT NULL REFERENCES projects(id),
                    description TEXT NOT NULL, start INTEGER NOT NULL, end INTEGER,
                    rate TEXT NOT NULL, currency TEXT NOT NULL, billable INTEGER NOT NULL, invoiced INTEGER NOT NULL DEFAULT 0,
                    CHECK (end IS NULL OR end >= start));
                INSERT INTO entries_v2 SELECT id,project_id,description,start,end,rate,currency,billable,invoiced FROM entries;
                DROP TABLE entries;
                ALTER TABLE entries_v2 RENAME TO entries;
                CREATE UNIQUE INDEX one_running_entry ON entries ((1)) WHERE end IS NULL;
                PRAGMA user_version=2;
                """;
            cmd.ExecuteNonQuery();
            tx.Commit();
            cmd.Transaction = null;
        }
        else
        {
            cmd.CommandText = "PRAGMA user_version=2";
            cmd.ExecuteNonQuery();
        }
    }

    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        return c;
    }

    public List<Client> Clients()
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id,name,currency,rate,archived FROM clients ORDER BY archived,name COLLATE NOCASE";
        using var r = cmd.ExecuteReader();
        var result = new List<Client>();
        while (r.Read()) result.Add(new(r.GetInt64(0), r.GetString(1), r.GetString(2), decimal.Parse(r.GetString(3), CultureInfo.InvariantCulture), r.GetBoolean(4)));
        return result;
    }

    public List<Project> Projects()
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = """
            SELECT p.id,p.client_id,p.name,c.name,c.currency,c.rate,p.rate,p.billable,p.archived,c.archived
            FROM projects p JOIN clients c ON c.id=p.client_id ORDER BY p.archived,c.name,p.name COLLATE NOCASE
            """;
        using var r = cmd.ExecuteReader();
        var result = new List<Project>();
        // Column 6 is the project's own rate, which may be NULL; it becomes a null decimal, while
        // column 5 is the client's rate.
        while (r.Read()) result.Add(new(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4),
            decimal.Parse(r.GetString(5), CultureInfo.InvariantCulture),
            r.IsDBNull(6) ? null : decimal.Parse(r.GetString(6), CultureInfo.InvariantCulture),
            r.GetBoolean(7), r.GetBoolean(8), r.GetBoolean(9)));
        return result;
    }

    public List<TimeEntry> Entries(bool runningOnly = false)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // The interpolation only adds a fixed WHERE clause, so runningOnly never puts outside text
        // into the SQL.
        cmd.CommandText = $"""
            SELECT e.id,p.id,c.id,p.name,c.name,e.description,e.start,e.end,e.rate,e.currency,e.billable,e.invoiced
            FROM entries e JOIN projects p ON p.id=e.project_id JOIN clients c ON c.id=p.client_id{(runningOnly ? " WHERE e.end IS NULL" : "")}
            ORDER BY e.start DESC
            """;
        using var r = cmd.ExecuteReader();
        var result = new List<TimeEntry>();
        // Start and end are stored as UTC ticks and rebuilt with a zero offset, so every returned
        // time is UTC. A NULL end marks the running entry.
        while (r.Read()) result.Add(new(r.GetInt64(0), r.GetInt64(1), r.GetInt64(2), r.GetString(3), r.GetString(4), r.GetString(5),
            new DateTimeOffset(r.GetInt64(6), TimeSpan.Zero), r.IsDBNull(7) ? null : new DateTimeOffset(r.GetInt64(7), TimeSpan.Zero),
            decimal.Parse(r.GetString(8), CultureInfo.InvariantCulture), r.GetString(9), r.GetBoolean(10), r.GetBoolean(11)));
        return result;
    }

    /// <summary>Latest committed entry ID.</summary>
    public long LatestEntryId()
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // COALESCE makes an empty table return 0 instead of NULL, so the cast to long always
        // succeeds.
        cmd.CommandText = "SELECT COALESCE(MAX(id),0) FROM entries";
        return (long)cmd.ExecuteScalar()!;
    }

    public long SaveClient(long id, string name, string currency, decimal rate, bool archived = false)
    {
        name = name.Trim();
        currency = currency.Trim().ToUpperInvariant();
        if (name.Length == 0) throw new ArgumentException("Enter a client name.");
        // Runs after trimming and upper-casing, so " usd " passes as "USD", while "US" or "U5D"
        // are rejected.
        if (currency.Length != 3 || currency.Any(c => c is < 'A' or > 'Z')) throw new ArgumentException("Enter a three-letter currency code, such as USD or EUR.");
        if (rate < 0) throw new ArgumentException("The hourly rate cannot be negative.");
        using var c = Open(); using var cmd = c.CreateCommand();
        // An id of 0 means a new client and returns the new row ID; any other id updates that row
        // and returns the id it was given.
        cmd.CommandText = id == 0
            ? "INSERT INTO clients(name,currency,rate,archived) VALUES($name,$currency,$rate,$archived); SELECT last_insert_rowid();"
            : "UPDATE clients SET name=$name,currency=$currency,rate=$rate,archived=$archived WHERE id=$id; SELECT $id;";
        Add(cmd, ("$id", id), ("$name", name), ("$currency", currency), ("$rate", rate.ToString(CultureInfo.InvariantCulture)), ("$archived", archived));
        return (long)cmd.ExecuteScalar()!;
    }

    public long SaveProject(long id, long clientId, string name, decimal? rate, bool billable = true, bool archived = false)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Enter a project name.");
        if (rate is < 0) throw new ArgumentException("The hourly rate cannot be negative.");
        // Reloads all projects to compare the stored client. The UPDATE below never writes
        // client_id, so this check is what turns a client change into an error.
        if (id != 0 && Projects().Single(p => p.Id == id).ClientId != clientId)
            throw new ArgumentException("An existing project's client cannot be changed. Create a new project for the other client.");
        using var c = Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = id == 0
            ? "INSERT INTO projects(client_id,name,rate,billable,archived) VALUES($client,$name,$rate,$billable,$archived); SELECT last_insert_rowid();"
            : "UPDATE projects SET name=$name,rate=$rate,billable=$billable,archived=$archived WHERE id=$id; SELECT $id;";
        Add(cmd, ("$id", id), ("$client", clientId), ("$name", name.Trim()), ("$rate", rate?.ToString(CultureInfo.InvariantCulture)),
            ("$billable", billable), ("$archived", archived));
        return (long)cmd.ExecuteScalar()!;
    }

    public long Start(long projectId, string description, DateTimeOffset now)
    {
        var project = Projects().Single(p => p.Id == projectId);
        if (project.Archived || project.ClientArchived) throw new ArgumentException("Unarchive the project and client before starting a timer.");
        // Checked before writing; the one_running_entry index also rejects a second open entry.
        if (Entries(true).Count != 0) throw new ArgumentException("Stop the active timer first.");
        // The effective rate, currency and billable flag are copied onto the entry now, so later
        // changes to the project or client leave this entry's values as they are.
        return WriteEntry(0, projectId, description, now, null, project.EffectiveRate, project.Currency, project.Billable, false);
    }

    public void Stop(DateTimeOffset now, long? expectedId = null)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // start<=$now keeps the CHECK constraint satisfied, and "$id IS NULL OR" lets a caller
        // stop any running entry or only the one it expects.
        cmd.CommandText = """
            UPDATE entries SET end=$now WHERE end IS NULL AND ($id IS NULL OR id=$id) AND start<=$now
            """;
        Add(cmd, ("$id", expectedId), ("$now", now.UtcTicks));
        if (cmd.ExecuteNonQuery() == 0)
        {
            // Reaching here means zero rows changed; this lookup tells a clock set earlier than
            // the start apart from a missing or different running entry.
            var running = Entries(true).SingleOrDefault();
            if (running != null && now < running.Start)
                throw new ArgumentException("The system clock is earlier than the timer start. Correct the clock before stopping.");
            throw new ArgumentException("There is no matching active timer. Refresh the current timer before stopping it.");
        }
    }

    public long SaveEntry(long id, long projectId, string description, DateTimeOffset start, DateTimeOffset end, decimal rate, bool billable, bool invoiced, TimeEntry? expected = null)
    {
        if (end <= start) throw new ArgumentException("The end must be after the start. For overnight work, change the end date too.");
        if (rate < 0) throw new ArgumentException("The rate cannot be negative.");
        var project = Projects().Single(p => p.Id == projectId);
        // The ?? applies only when id is nonzero, so a new entry gets null, and an edited id that
        // no longer exists throws.
        var old = id == 0 ? null : Entries().SingleOrDefault(e => e.Id == id) ??
            throw new ArgumentException("This entry was removed. Read it again before editing.");
        // An existing entry with no end is the running timer, which must be stopped before it can
        // be edited.
        if (old?.End is null && old != null) throw new ArgumentException("Stop the timer before editing it.");
        // Keeps the entry's stored currency while it stays on the same project; moving it to
        // another project takes that project's currency.
        var currency = old != null && old.ProjectId == projectId ? old.Currency : project.Currency;
        // invoiced && billable stops a non-billable entry from being marked invoiced.
        return WriteEntry(id, projectId, description, start, end, rate, currency, billable, invoiced && billable, expected);
    }

    private long WriteEntry(long id, long projectId, string description, DateTimeOffset start, DateTimeOffset? end,
        decimal rate, string currency, bool billable, bool invoiced, TimeEntry? expected = null)
    {
        using var c = Open(); using var tx = c.BeginTransaction();
        using var check = c.CreateCommand(); check.Transaction = tx;
        // Intervals that only touch do not count: an existing 09:00–10:00 entry and a new
        // 10:00–11:00 one fail end>$start, since 10:00 is not after 10:00. A NULL end on either
        // side is treated as open-ended.
        check.CommandText = "SELECT COUNT(*) FROM entries WHERE id<>$id AND start<$end AND (end IS NULL OR end>$start)";
        Add(check, ("$id", id), ("$start", start.UtcTicks), ("$end", end?.UtcTicks ?? long.MaxValue));
        if ((long)check.ExecuteScalar()! > 0) throw new ArgumentException("This time overlaps an existing entry. Adjust the times or stop the active timer first.");

        using var cmd = c.CreateCommand(); cmd.Transaction = tx;
        cmd.CommandText = id == 0
            ? """
              INSERT INTO entries(project_id,description,start,end,rate,currency,billable,invoiced)
              VALUES($project,$description,$start,$end,$rate,$currency,$billable,$invoiced); SELECT last_insert_rowid();
              """
            : """
              UPDATE entries SET project_id=$project,description=$description,start=$start,end=$end,
              rate=$rate,currency=$currency,billable=$billable,invoiced=$invoiced WHERE id=$id
              """;
        if (id != 0 && expected != null)
        {
            // With a previous reading supplied, the update also matches every earlier column
            // value; "end IS $oldEnd" compares correctly when both are NULL, where "=" would not.
            cmd.CommandText += """
                 AND project_id=$oldProject AND description=$oldDescription AND start=$oldStart
                 AND end IS $oldEnd AND rate=$oldRate AND currency=$oldCurrency AND billable=$oldBillable AND invoiced=$oldInvoiced
                """;
            Add(cmd, ("$oldProject", expected.ProjectId), ("$oldDescription", expected.Description),
                ("$oldStart", expected.Start.UtcTicks), ("$oldEnd", expected.End?.UtcTicks),
                ("$oldRate", expected.Rate.ToString(CultureInfo.InvariantCulture)),
                ("$oldCurrency", expected.Currency), ("$oldBillable", expected.Billable), ("$oldInvoiced", expected.Invoiced));
        }
        // RETURNING is added only to updates, so an update that matches no row gives ExecuteScalar
        // a null result instead of an id.
        if (id != 0) cmd.CommandText += " RETURNING id;";
        Add(cmd, ("$id", id), ("$project", projectId), ("$description", description.Trim()), ("$start", start.UtcTicks),
            ("$end", end?.UtcTicks), ("$rate", rate.ToString(CultureInfo.InvariantCulture)), ("$currency", currency),
            ("$billable", billable), ("$invoiced", invoiced));
        // Throwing before Commit leaves the transaction uncommitted when it is disposed, so
        // nothing from this call is saved.
        if (cmd.ExecuteScalar() is not long savedId)
            throw new ArgumentException("This entry changed or was removed. Read it again before editing.");
        tx.Commit();
        return savedId;
    }

    public void DeleteEntry(long id)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        // A running entry is not deleted, and an unknown id deletes nothing without raising an
        // error.
        cmd.CommandText = "DELETE FROM entries WHERE id=$id AND end IS NOT NULL";
        Add(cmd, ("$id", id)); cmd.ExecuteNonQuery();
    }

    public void MarkInvoiced(Report report, bool invoiced)
    {
        // Only billable rows are considered, grouped by entry because a report can split one entry
        // into several rows.
        var groups = report.Rows.Where(r => r.Entry.Billable).GroupBy(r => r.Entry.Id).ToArray();
        // All entries are checked before any write. For example, if one entry's rows sum to 3600
        // seconds while the entry's Seconds is 7200, the method throws and no invoice flag
        // changes.
        if (groups.Any(g => g.Sum(r => r.Seconds) != g.First().Entry.Seconds)) throw new ArgumentException("Some entries extend beyond this range. Include their full dates before changing invoice status.");
        // Every flag update shares one transaction, so the entries change together or not at all.
        using var c = Open(); using var tx = c.BeginTransaction();
        foreach (var group in groups)
        {
            using var cmd = c.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = "UPDATE entries SET invoiced=$value WHERE id=$id";
            Add(cmd, ("$id", group.Key), ("$value", invoiced)); cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    public void Backup(string path)
    {
        // Compares full paths ignoring case, so a relative path or different casing that points at
        // the live file is also rejected.
        if (System.IO.Path.GetFullPath(path).Equals(Path, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Choose a backup file separate from the live database.");
        using var c = Open();
        // Pooling is off, so disposing this connection closes the backup file instead of keeping
        // it open in the pool.
        using var backup = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Pooling = false
        }.ToString());
        backup.Open();
        c.BackupDatabase(backup);
    }

    private static void Add(SqliteCommand command, params (string Name, object? Value)[] values)
    {
        // A null value is sent as DBNull.Value so it binds as SQL NULL, which the NULL-aware
        // queries above rely on.
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }
}
