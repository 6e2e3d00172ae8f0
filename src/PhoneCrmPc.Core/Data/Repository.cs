using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PhoneCrmPc.Core.Sync;

namespace PhoneCrmPc.Core.Data;

/// <summary>
/// The local SQLite copy of the contacts. Every local write is stamped by the hybrid logical clock
/// and queued as a pending change for the next sync; changes from the other devices are applied
/// with the last writer winning on that clock.
/// </summary>
public sealed partial class Repository
{
    /// <summary>Synced entity → its table and the columns a change carries (besides uuid and hlc).</summary>
    private static readonly Dictionary<string, (string Table, string[] Columns)> Entities = new()
    {
        ["contact"] = ("contacts", ["name", "first_name", "last_name", "company", "job_title", "email", "address",
            "birthday", "bio", "avatar_color", "tags", "keep_in_touch_days", "language", "pipeline",
            "pipeline_since", "archived", "address_form", "deal_value", "created_at"]),
        ["number"] = ("numbers", ["contact_uuid", "number", "number_normalized", "label"]),
        ["note"] = ("notes", ["contact_uuid", "text", "created_at"]),
        ["fact"] = ("facts", ["contact_uuid", "label", "value"]),
        ["task"] = ("tasks", ["contact_uuid", "text", "due_at", "done"]),
        ["link"] = ("links", ["contact_uuid", "kind", "value"]),
        ["tag"] = ("tags", ["key", "label", "color"]),
    };

    /// <summary>A contact's first number, in the order the numbers were added (for queries on contacts c).</summary>
    private const string FirstNumberSql = "(SELECT n.number FROM numbers n WHERE n.contact_uuid = c.uuid ORDER BY n.id LIMIT 1)";

    private readonly SqliteConnection _db;
    private readonly object _gate = new();
    private SqliteTransaction? _tx;
    private Hlc _hlc;

    /// <summary>Opens the database at <paramref name="dbPath"/>, creating it and its tables if needed.</summary>
    public Repository(string dbPath)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(dbPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString());
        _db.Open();
        var ddl = "CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT);" +
                  "CREATE TABLE IF NOT EXISTS pending (seq INTEGER PRIMARY KEY AUTOINCREMENT, entity TEXT NOT NULL," +
                  " row_uuid TEXT NOT NULL, op TEXT NOT NULL, hlc INTEGER NOT NULL, data TEXT);" +
                  "CREATE TABLE IF NOT EXISTS tombstones (entity TEXT NOT NULL, uuid TEXT NOT NULL, hlc INTEGER NOT NULL," +
                  " PRIMARY KEY (entity, uuid));";
        foreach (var (table, columns) in Entities.Values)
            ddl += $"CREATE TABLE IF NOT EXISTS {table} (id INTEGER PRIMARY KEY, uuid TEXT NOT NULL UNIQUE," +
                   $" hlc INTEGER NOT NULL DEFAULT 0, {string.Join(", ", columns)});";
        ddl += "CREATE INDEX IF NOT EXISTS ix_numbers_norm ON numbers (number_normalized);";
        foreach (var child in new[] { "numbers", "notes", "facts", "tasks", "links" })
            ddl += $"CREATE INDEX IF NOT EXISTS ix_{child}_contact ON {child} (contact_uuid);";
        Exec(ddl);
        _hlc = new Hlc(long.TryParse(GetMeta("hlc"), out var last) ? last : 0);
        if (GetMeta("device_id") is null) SetMeta("device_id", Guid.NewGuid().ToString("N"));
    }

    /// <summary>This database's device id, made once and kept.</summary>
    public string DeviceId => GetMeta("device_id")!;

    // ------------------------------------------------------------------ sync bookkeeping

    /// <summary>The oldest <paramref name="max"/> local changes not yet acknowledged by the server.</summary>
    public List<PendingChange> PendingChanges(int max)
    {
        lock (_gate)
        {
            using var cmd = Command("SELECT seq, entity, row_uuid, op, hlc, data FROM pending ORDER BY seq LIMIT $max",
                ("$max", max));
            using var r = cmd.ExecuteReader();
            var list = new List<PendingChange>();
            while (r.Read())
                list.Add(new PendingChange
                {
                    Seq = r.GetInt64(0), Entity = r.GetString(1), RowUuid = r.GetString(2), Op = r.GetString(3),
                    Hlc = r.GetInt64(4), Data = r.IsDBNull(5) ? null : ParseData(r.GetString(5)),
                });
            return list;
        }
    }

    /// <summary>Drops the pending changes up to and including <paramref name="upToSeq"/>.</summary>
    public void MarkSynced(long upToSeq)
    {
        lock (_gate) Exec("DELETE FROM pending WHERE seq <= $seq", ("$seq", upToSeq));
    }

    public long GetCursor() => long.TryParse(GetMeta("cursor"), out var c) ? c : 0;

    public void SetCursor(long cursor) => SetMeta("cursor", cursor.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Applies the other devices' changes: an upsert or delete by entity and row uuid, kept only when
    /// its clock is newer than what this database holds for that row. Nothing is queued.
    /// </summary>
    public void ApplyRemoteBatch(IReadOnlyList<RemoteChange> changes)
    {
        InTransaction(() =>
        {
            var newest = 0L;
            foreach (var c in changes)
            {
                if (!Entities.TryGetValue(c.Entity, out var e) || c.RowUuid.Length == 0) continue;
                newest = Math.Max(newest, c.Hlc);
                var current = Scalar($"SELECT hlc FROM {e.Table} WHERE uuid = $u", ("$u", c.RowUuid));
                var tomb = Scalar("SELECT hlc FROM tombstones WHERE entity = $e AND uuid = $u",
                    ("$e", c.Entity), ("$u", c.RowUuid));
                if (current is long held && held >= c.Hlc) continue;
                if (tomb is long gone && gone >= c.Hlc) continue;
                if (c.Op == "delete")
                {
                    Bury(c.Entity, c.RowUuid, c.Hlc);
                    continue;
                }
                var values = (c.Data ?? new()).Where(kv => e.Columns.Contains(kv.Key))
                    .ToDictionary(kv => kv.Key, kv => kv.Value);
                if (c.Entity == "number" && values.TryGetValue("number", out var n) && !values.ContainsKey("number_normalized"))
                    values["number_normalized"] = NormalizeNumber(n?.ToString());
                WriteRow(e.Table, c.RowUuid, c.Hlc, values, insert: current is null);
            }
            // Later local stamps must sort after what the other devices wrote.
            if (newest > _hlc.Last) { _hlc = new Hlc(newest); SetMeta("hlc", newest.ToString(CultureInfo.InvariantCulture)); }
        });
    }

    // ------------------------------------------------------------------ local writes

    /// <summary>Inserts a new row of <paramref name="entity"/> and queues it; returns its uuid.</summary>
    private string InsertLocal(string entity, Dictionary<string, object?> values)
    {
        var uuid = Guid.NewGuid().ToString();
        Stamp(entity, uuid, values, insert: true);
        return uuid;
    }

    /// <summary>Writes the given columns of one row under a new clock value and queues the whole row.</summary>
    private void Stamp(string entity, string uuid, Dictionary<string, object?> values, bool insert = false)
    {
        var (table, columns) = Entities[entity];
        var hlc = NextHlc();
        WriteRow(table, uuid, hlc, values, insert);
        var data = new Dictionary<string, object?>();
        using (var cmd = Command($"SELECT {string.Join(", ", columns)} FROM {table} WHERE uuid = $u", ("$u", uuid)))
        using (var r = cmd.ExecuteReader())
            if (r.Read())
                for (var i = 0; i < columns.Length; i++) data[columns[i]] = r.IsDBNull(i) ? null : r.GetValue(i);
        Queue(entity, uuid, "upsert", hlc, data);
    }

    /// <summary>Deletes one row and queues the delete.</summary>
    private void DeleteLocal(string entity, string uuid)
    {
        var hlc = NextHlc();
        Bury(entity, uuid, hlc);
        Queue(entity, uuid, "delete", hlc, null);
    }

    /// <summary>A new clock value for a local write, kept so that a restart goes on after it.</summary>
    private long NextHlc()
    {
        var hlc = _hlc.Now();
        SetMeta("hlc", hlc.ToString(CultureInfo.InvariantCulture));
        return hlc;
    }

    /// <summary>Deletes one row and keeps its clock, so that an older write cannot bring it back.</summary>
    private void Bury(string entity, string uuid, long hlc)
    {
        Exec($"DELETE FROM {Entities[entity].Table} WHERE uuid = $u", ("$u", uuid));
        Exec("INSERT OR REPLACE INTO tombstones (entity, uuid, hlc) VALUES ($e, $u, $h)",
            ("$e", entity), ("$u", uuid), ("$h", hlc));
    }

    private void Queue(string entity, string uuid, string op, long hlc, Dictionary<string, object?>? data) =>
        Exec("INSERT INTO pending (entity, row_uuid, op, hlc, data) VALUES ($e, $u, $o, $h, $d)",
            ("$e", entity), ("$u", uuid), ("$o", op), ("$h", hlc),
            ("$d", data is null ? null : JsonSerializer.Serialize(data)));

    /// <summary>Column names come from <see cref="Entities"/> only; the values are parameters.</summary>
    private void WriteRow(string table, string uuid, long hlc, Dictionary<string, object?> values, bool insert)
    {
        var cols = values.Keys.ToList();
        var args = new List<(string, object?)> { ("$uuid", uuid), ("$hlc", hlc) };
        for (var i = 0; i < cols.Count; i++) args.Add(($"$p{i}", values[cols[i]]));
        var sql = insert
            ? $"INSERT INTO {table} (uuid, hlc{string.Concat(cols.Select(c => ", " + c))}) " +
              $"VALUES ($uuid, $hlc{string.Concat(cols.Select((_, i) => $", $p{i}"))})"
            : $"UPDATE {table} SET hlc = $hlc{string.Concat(cols.Select((c, i) => $", {c} = $p{i}"))} WHERE uuid = $uuid";
        Exec(sql, args.ToArray());
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>
    /// One form per number, so "06 12 34 56 78" and "+33 6 12 34 56 78" match: digits only, with
    /// the international prefix; a ten-digit national number starting with 0 is read as French.
    /// </summary>
    internal static string NormalizeNumber(string? number)
    {
        var raw = (number ?? "").Trim();
        var digits = new string(raw.Where(char.IsAsciiDigit).ToArray());
        if (raw.StartsWith('+')) return digits;
        if (digits.StartsWith("00", StringComparison.Ordinal)) return digits[2..];
        if (digits.Length == 10 && digits[0] == '0') return "33" + digits[1..];
        return digits;
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private string? GetMeta(string key)
    {
        lock (_gate) return Scalar("SELECT value FROM meta WHERE key = $k", ("$k", key)) as string;
    }

    private void SetMeta(string key, string value)
    {
        lock (_gate) Exec("INSERT OR REPLACE INTO meta (key, value) VALUES ($k, $v)", ("$k", key), ("$v", value));
    }

    /// <summary>Runs several writes as one: all of them land, or none.</summary>
    private void InTransaction(Action work)
    {
        lock (_gate)
        {
            if (_tx is not null) { work(); return; }
            using var tx = _tx = _db.BeginTransaction();
            try { work(); tx.Commit(); }
            finally { _tx = null; }
        }
    }

    private SqliteCommand Command(string sql, params (string Name, object? Value)[] args)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = _tx;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    private void Exec(string sql, params (string, object?)[] args)
    {
        using var cmd = Command(sql, args);
        cmd.ExecuteNonQuery();
    }

    private object? Scalar(string sql, params (string, object?)[] args)
    {
        using var cmd = Command(sql, args);
        var v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    /// <summary>Text of a column that another device may have left null or written as a number.</summary>
    private static string Text(SqliteDataReader r, int i) =>
        r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture) ?? "";

    private static long? Long(SqliteDataReader r, int i) =>
        r.IsDBNull(i) ? null : long.TryParse(Text(r, i), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

    private static Dictionary<string, object?> ParseData(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var data = new Dictionary<string, object?>();
        foreach (var p in doc.RootElement.EnumerateObject())
            data[p.Name] = p.Value.ValueKind switch
            {
                JsonValueKind.String => p.Value.GetString(),
                JsonValueKind.Number => p.Value.TryGetInt64(out var l) ? l : p.Value.GetDouble(),
                JsonValueKind.True => 1L,
                JsonValueKind.False => 0L,
                JsonValueKind.Null => null,
                _ => p.Value.GetRawText(),
            };
        return data;
    }
}
