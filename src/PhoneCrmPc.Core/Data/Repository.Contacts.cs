/*
 * Reads and writes contacts and their child rows (numbers, links, facts, tasks and notes) in
 * SQLite. Reads take the _gate lock and query directly. Writes run inside InTransaction through
 * InsertLocal or Stamp, keyed by uuid. Screens address contacts by id, while child tables
 * reference contact_uuid, so UuidOf and RequireUuid translate one into the other. Contact lists
 * are filtered and sorted in memory with NameSort.SortKey under ordinal comparison rather than by
 * SQL ORDER BY.
 */
using Microsoft.Data.Sqlite;

namespace PhoneCrmPc.Core.Data;

public sealed partial class Repository
{
    /// <summary>Contact fields the screens may set → their column.</summary>
    private static readonly Dictionary<string, string> FieldColumns = new(StringComparer.Ordinal)
    {
        ["name"] = "name", ["company"] = "company", ["job_title"] = "job_title", ["email"] = "email",
        ["address"] = "address", ["birthday"] = "birthday", ["bio"] = "bio",
    };

    /// <summary>
    /// The contacts, sorted by <see cref="NameSort.SortKey"/>; a query keeps those whose name or
    /// company holds it (accents and case aside) or whose number holds its digits.
    /// </summary>
    public List<ContactListItem> GetContacts(string? query = null)
    {
        // An empty normalized query keeps every contact.
        var q = NameNormalizer.Normalize(query);
        // Numbers are stored in international form, so a national prefix 0 is not searched for.
        var digits = new string((query ?? "").Where(char.IsAsciiDigit).ToArray()).TrimStart('0');
        // Example: the query "06 12" gives the digits "0612", which become "612" once the leading
        // 0 is trimmed.
        var list = new List<ContactListItem>();
        lock (_gate)
        {
            using var cmd = Command("SELECT c.id, c.uuid, c.name, c.company, c.avatar_color, c.first_name, c.last_name," +
                                    " (SELECT group_concat(n.number_normalized, ' ') FROM numbers n WHERE n.contact_uuid = c.uuid)" +
                                    " FROM contacts c");
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // A row stays when its normalized name or company contains q, or when at least 3
                // query digits appear in its space-joined normalized numbers. Under 3 digits,
                // numbers are not searched.
                if (q.Length > 0 && !NameNormalizer.Normalize(Text(r, 2)).Contains(q)
                    && !NameNormalizer.Normalize(Text(r, 3)).Contains(q)
                    && !(digits.Length >= 3 && Text(r, 7).Contains(digits)))
                    continue;
                list.Add(new ContactListItem(Text(r, 0), Text(r, 1), Text(r, 2), Text(r, 3), Long(r, 4) ?? 0,
                    Text(r, 5), Text(r, 6)));
            }
        }
        // Sorting happens here, not in SQL, because the key comes from NameSort.SortKey.
        return Sorted(list, c => (c.Name, c.FirstName, c.LastName));
    }

    /// <summary>One row per contact for the contacts grid, in name order.</summary>
    public List<GridContactRow> GetGridRows()
    {
        var list = new List<GridContactRow>();
        lock (_gate)
        {
            // Reader indexes used below: 6 first number, 11 keep_in_touch_days, 12 note count, 16
            // archived (nonzero means true), 19 and 20 first and last name.
            using var cmd = Command("SELECT c.id, c.uuid, c.name, c.avatar_color, c.company, c.tags," +
                                    " " + FirstNumberSql + "," +
                                    " c.email, c.birthday, c.address, c.job_title, c.keep_in_touch_days," +
                                    " (SELECT count(*) FROM notes o WHERE o.contact_uuid = c.uuid)," +
                                    " c.language, c.pipeline, c.pipeline_since, c.archived, c.address_form, c.deal_value," +
                                    " c.first_name, c.last_name FROM contacts c");
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new GridContactRow(Text(r, 0), Text(r, 1), Text(r, 2), Long(r, 3) ?? 0, Text(r, 4), Text(r, 5),
                    Null(r, 6), Null(r, 7), Null(r, 8), Null(r, 9), Null(r, 10), (int?)Long(r, 11), (int)(Long(r, 12) ?? 0),
                    Null(r, 13), Null(r, 14), Long(r, 15), (Long(r, 16) ?? 0) != 0, Null(r, 17), Long(r, 18),
                    Text(r, 19), Text(r, 20)));
        }
        return Sorted(list, g => (g.Name, g.FirstName, g.LastName));

        // Keeps a database NULL as null for the row's nullable columns instead of passing it
        // through Text.
        static string? Null(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : Text(r, i);
    }

    /// <summary>The tags the contacts may carry.</summary>
    public List<TagDef> GetTagDefs()
    {
        lock (_gate)
        {
            // Rows come out in label order; a row with an empty key is left out.
            using var cmd = Command("SELECT key, label, color FROM tags ORDER BY label");
            using var r = cmd.ExecuteReader();
            var list = new List<TagDef>();
            while (r.Read()) if (Text(r, 0).Length > 0) list.Add(new TagDef(Text(r, 0), Text(r, 1), Long(r, 2) ?? 0));
            return list;
        }
    }

    /// <summary>Id of the contact that has this number, in any of its written forms; null when none.</summary>
    public string? ContactIdByNumber(string number)
    {
        // Matching is on the normalized form, so differently written forms of one number find the
        // same contact; a number that normalizes to nothing returns null without a query.
        var norm = NormalizeNumber(number);
        if (norm.Length == 0) return null;
        // When several contacts share the number, the first by id is returned.
        lock (_gate)
            return Scalar("SELECT c.id FROM numbers n JOIN contacts c ON c.uuid = n.contact_uuid" +
                          " WHERE n.number_normalized = $n ORDER BY c.id LIMIT 1", ("$n", norm))?.ToString();
    }

    /// <summary>
    /// Null when no contact has this uuid.
    /// </summary>
    public string? ContactIdByUuid(string uuid)
    {
        lock (_gate) return Scalar("SELECT id FROM contacts WHERE uuid = $u", ("$u", uuid))?.ToString();
    }

    /// <summary>Everything the card shows for one contact; null when the id is unknown.</summary>
    public ContactDetail? GetContactDetail(string id)
    {
        lock (_gate)
        {
            string uuid;
            ContactDetail detail;
            using (var cmd = Command("SELECT id, uuid, name, company, job_title, email, address, birthday, bio, avatar_color" +
                                     " FROM contacts WHERE id = $id", ("$id", id)))
            using (var r = cmd.ExecuteReader())
            {
                // An unknown id returns null.
                if (!r.Read()) return null;
                uuid = Text(r, 1);
                // An empty birthday becomes null, which ContactDetail uses to mean unknown.
                detail = new ContactDetail
                {
                    Id = Text(r, 0), Uuid = uuid, Name = Text(r, 2), Company = Text(r, 3), JobTitle = Text(r, 4),
                    Email = Text(r, 5), Address = Text(r, 6), Birthday = Text(r, 7) is { Length: > 0 } birthday ? birthday : null,
                    Bio = Text(r, 8), AvatarColor = Long(r, 9) ?? 0,
                };
            }
            // Children yields one shared reader, so each row must be read inside the loop body;
            // its columns start at 1 because column 0 is the id.
            foreach (var r in Children("numbers", "number, label", uuid))
                detail.Numbers.Add(new NumberItem(r.Id, Text(r.Reader, 1), Text(r.Reader, 2)));
            foreach (var r in Children("links", "kind, value", uuid))
                detail.Links.Add(new LinkItem(r.Id, Text(r.Reader, 1), Text(r.Reader, 2)));
            foreach (var r in Children("facts", "label, value", uuid))
                detail.Facts.Add(new FactItem(r.Id, Text(r.Reader, 1), Text(r.Reader, 2)));
            foreach (var r in Children("tasks", "text, due_at, done", uuid))
                detail.Tasks.Add(new TaskItem(r.Id, Text(r.Reader, 1), Long(r.Reader, 2), (Long(r.Reader, 3) ?? 0) != 0));
            return detail;
        }
    }

    /// <summary>Creates a contact on this PC and returns its uuid.</summary>
    public string InsertContactLocal(string name, string company)
    {
        var uuid = "";
        var (first, last) = NameSort.SplitDisplayName(name);
        // The name is split before the transaction starts; the avatar colour is a random
        // non-negative int.
        InTransaction(() => uuid = InsertLocal("contact", new()
        {
            ["name"] = name.Trim(), ["first_name"] = first, ["last_name"] = last, ["company"] = company.Trim(),
            ["avatar_color"] = (long)Random.Shared.Next(), ["created_at"] = Now(),
        }));
        return uuid;
    }

    /// <summary>
    /// Sets one field of a contact: name (its first and last name split from it), company,
    /// job_title, email, address, birthday (normalized by <see cref="DateField.Normalize"/>) or bio.
    /// </summary>
    public void SetContactField(string id, string key, string? value)
    {
        // An unknown key throws before anything is written; the key is then replaced by its
        // column.
        if (!FieldColumns.TryGetValue(key, out var column)) throw new ArgumentException("unknown contact field: " + key, nameof(key));
        // A birthday goes through DateField.Normalize; any other value is trimmed, with null
        // stored as "".
        var values = new Dictionary<string, object?> { [column] = key == "birthday" ? DateField.Normalize(value) : (value ?? "").Trim() };
        if (key == "name") (values["first_name"], values["last_name"]) = NameSort.SplitDisplayName(value);
        InTransaction(() =>
        {
            // An unknown id writes nothing and raises no error, unlike AddNote and the Add
            // methods, which throw through RequireUuid.
            if (UuidOf(id) is { } uuid) Stamp("contact", uuid, values);
        });
    }

    /// <summary>Adds a note to a contact and returns it.</summary>
    public NoteItem AddNote(string contactId, string text)
    {
        NoteItem? note = null;
        // The time is taken once, so the returned note and the stored row share one created_at.
        var at = Now();
        InTransaction(() =>
        {
            var uuid = InsertLocal("note", new() { ["contact_uuid"] = RequireUuid(contactId), ["text"] = text, ["created_at"] = at });
            // The new row's id is read back by uuid inside the same transaction.
            note = new NoteItem((long)Scalar("SELECT id FROM notes WHERE uuid = $u", ("$u", uuid))!, uuid, text, at);
        });
        return note!;
    }

    /// <summary>The contact's notes, newest first.</summary>
    public List<NoteItem> GetNotes(string contactId)
    {
        lock (_gate)
        {
            if (UuidOf(contactId) is not { } uuid) return [];
            // Notes sharing a created_at are ordered by id, newest row first.
            using var cmd = Command("SELECT id, uuid, text, created_at FROM notes WHERE contact_uuid = $c" +
                                    " ORDER BY created_at DESC, id DESC", ("$c", uuid));
            using var r = cmd.ExecuteReader();
            var list = new List<NoteItem>();
            while (r.Read()) list.Add(new NoteItem(r.GetInt64(0), Text(r, 1), Text(r, 2), Long(r, 3) ?? 0));
            return list;
        }
    }

    /// <summary>
    /// Stores the trimmed number as typed beside its normalized form; ContactIdByNumber and
    /// FindDuplicateGroups match on the normalized one.
    /// </summary>
    public void AddNumber(string contactId, string number, string label = "") =>
        InTransaction(() => InsertLocal("number", new()
        {
            ["contact_uuid"] = RequireUuid(contactId), ["number"] = number.Trim(),
            ["number_normalized"] = NormalizeNumber(number), ["label"] = label,
        }));

    /// <summary>Adds a link of a kind such as "website" or "linkedin".</summary>
    public void AddLink(string contactId, string kind, string value) =>
        InTransaction(() => InsertLocal("link", new()
            { ["contact_uuid"] = RequireUuid(contactId), ["kind"] = kind, ["value"] = value.Trim() }));

    /// <summary>
    /// The label is stored as given and the value trimmed; an unknown contact id throws.
    /// </summary>
    public void AddFact(string contactId, string label, string value) =>
        InTransaction(() => InsertLocal("fact", new()
            { ["contact_uuid"] = RequireUuid(contactId), ["label"] = label, ["value"] = value.Trim() }));

    /// <summary>
    /// "as string" turns a missing row into null.
    /// </summary>
    private string? UuidOf(string contactId) => Scalar("SELECT uuid FROM contacts WHERE id = $id", ("$id", contactId)) as string;

    private string RequireUuid(string contactId) =>
        UuidOf(contactId) ?? throw new ArgumentException("unknown contact: " + contactId, nameof(contactId));

    /// <summary>The rows of a child table that belong to one contact, in insertion order.</summary>
    private IEnumerable<(long Id, SqliteDataReader Reader)> Children(string table, string columns, string contactUuid)
    {
        // The iterator keeps the command and reader open until enumeration ends, so callers hold
        // _gate across the whole loop, as GetContactDetail does.
        using var cmd = Command($"SELECT id, {columns} FROM {table} WHERE contact_uuid = $c ORDER BY id", ("$c", contactUuid));
        using var r = cmd.ExecuteReader();
        while (r.Read()) yield return (r.GetInt64(0), r);
    }

    /// <summary>
    /// Ordinal comparison of the SortKey keeps the order independent of the current culture.
    /// </summary>
    private static List<T> Sorted<T>(List<T> items, Func<T, (string Name, string First, string Last)> name) =>
        items.OrderBy(i => { var n = name(i); return NameSort.SortKey(n.Name, n.First, n.Last); }, StringComparer.Ordinal)
            .ToList();
}
