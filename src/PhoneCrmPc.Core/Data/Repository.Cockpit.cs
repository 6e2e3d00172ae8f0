/*
 * Ranks contacts by how complete their profile is, finds groups of likely duplicate contacts and
 * merges a set of contacts into one. The two read methods query under the shared _gate lock and do
 * their scoring, grouping and sorting in memory after the reader is done. MergeContacts runs
 * inside one InTransaction and changes rows only through Stamp and DeleteLocal, keyed by uuid. It
 * reads fields through ContactTexts, which walks the FieldColumns map from the contacts part of
 * this class.
 */
namespace PhoneCrmPc.Core.Data;

public sealed partial class Repository
{
    /// <summary>The fields a complete profile has, as CompletenessItem.Missing names them.</summary>
    private static readonly string[] CompletenessFields = ["number", "email", "company", "jobTitle", "address", "birthday", "bio"];

    /// <summary>Every contact with the share of its profile filled in, least complete first.</summary>
    public List<CompletenessItem> GetCompletenessRanking()
    {
        var list = new List<(CompletenessItem Item, string Key)>();
        lock (_gate)
        {
            using var cmd = Command("SELECT c.id, c.uuid, c.name, c.company, c.avatar_color," +
                                    " " + FirstNumberSql + "," +
                                    " c.email, c.job_title, c.address, c.birthday, c.bio, c.first_name, c.last_name FROM contacts c");
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Each entry lines up with CompletenessFields by position: column 5 (the first
                // number), then 6 email, 3 company, 7 job_title, 8 address, 9 birthday and 10 bio.
                // Reordering either array without the other mislabels the missing fields.
                var values = new[] { Text(r, 5), Text(r, 6), Text(r, 3), Text(r, 7), Text(r, 8), Text(r, 9), Text(r, 10) };
                var missing = CompletenessFields.Where((_, i) => string.IsNullOrWhiteSpace(values[i])).ToList();
                // Integer percentage, rounded down: with 5 of 7 fields filled, (7 - 2) * 100 / 7 =
                // 71; with none filled it is 0.
                var pct = (CompletenessFields.Length - missing.Count) * 100 / CompletenessFields.Length;
                list.Add((new CompletenessItem(Text(r, 0), Text(r, 1), Text(r, 2), Text(r, 3), Long(r, 4) ?? 0,
                    Text(r, 5), Text(r, 6), Text(r, 7), pct, missing), NameSort.SortKey(Text(r, 2), Text(r, 11), Text(r, 12))));
            }
        }
        // Ties in Pct fall back to the NameSort key with an ordinal comparison, so the order does
        // not depend on the current culture.
        return list.OrderBy(x => x.Item.Pct).ThenBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Item).ToList();
    }

    /// <summary>
    /// Groups of two or more contacts that are likely one person: linked when they share the
    /// <see cref="NameNormalizer.MatchKey"/> of their name or a normalized number.
    /// </summary>
    public List<List<DuplicateContact>> FindDuplicateGroups()
    {
        var contacts = new List<DuplicateContact>();
        var byUuid = new Dictionary<string, int>();
        var keys = new List<(int Index, string Key)>();
        lock (_gate)
        {
            using (var cmd = Command("SELECT c.id, c.uuid, c.name, c.company, c.avatar_color," +
                                     " " + FirstNumberSql +
                                     " FROM contacts c ORDER BY c.id"))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    // The uuid-to-index map lets the numbers query attach each number to its
                    // contact's slot; indexes follow id order.
                    byUuid[Text(r, 1)] = contacts.Count;
                    // The "name:" and "number:" prefixes keep a name key from colliding with a
                    // number key that has the same text.
                    keys.Add((contacts.Count, "name:" + NameNormalizer.MatchKey(Text(r, 2))));
                    contacts.Add(new DuplicateContact(Text(r, 0), Text(r, 1), Text(r, 2), Text(r, 3), Long(r, 4) ?? 0, Text(r, 5)));
                }
            // Numbers whose contact_uuid is not among the contacts read above are ignored.
            using (var cmd = Command("SELECT contact_uuid, number_normalized FROM numbers"))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    if (byUuid.TryGetValue(Text(r, 0), out var i)) keys.Add((i, "number:" + Text(r, 1)));
        }

        // Union-find over the contacts, joined through each shared key.
        var parent = Enumerable.Range(0, contacts.Count).ToArray();
        // Path compression: on the way back up, each visited slot is pointed straight at the root.
        int Root(int i) => parent[i] == i ? i : parent[i] = Root(parent[i]);
        var firstWithKey = new Dictionary<string, int>();
        foreach (var (index, key) in keys)
        {
            // A blank match key or a blank normalized number would link every contact lacking a
            // name or a number, so these keys are skipped.
            if (key is "name:" or "number:") continue;
            // Example: contacts 0 and 2 share a number, and 2 and 5 share a name key, so 0, 2 and
            // 5 end up under one root.
            if (firstWithKey.TryGetValue(key, out var other)) parent[Root(index)] = Root(other);
            else firstWithKey[key] = index;
        }
        // Contacts that share a root form one group; groups of one contact are dropped.
        return Enumerable.Range(0, contacts.Count).GroupBy(Root)
            .Where(g => g.Count() > 1)
            .Select(g => g.Select(i => contacts[i]).ToList())
            .ToList();
    }

    /// <summary>
    /// Fills each field the primary contact has empty with the first value the others hold, in the
    /// order given, moves their numbers, notes, facts, tasks and links to it, then deletes them.
    /// </summary>
    public void MergeContacts(string primaryId, IEnumerable<string> otherIds)
    {
        // RequireUuid throws for an unknown primary id before any contact is changed.
        InTransaction(() =>
        {
            var primary = RequireUuid(primaryId);
            foreach (var otherId in otherIds)
            {
                // The primary itself and ids that no longer resolve to a contact are skipped.
                if (otherId == primaryId || UuidOf(otherId) is not { } other) continue;
                var (kept, merged) = (ContactTexts(primary), ContactTexts(other));
                // The primary is read again for each other contact, so a field filled from an
                // earlier one is no longer empty. This is what makes the first value in the given
                // order win.
                var filled = FieldColumns.Values.Where(c => kept[c].Length == 0 && merged[c].Length > 0)
                    .ToDictionary(c => c, c => (object?)merged[c]);
                // A filled name also sets first_name and last_name, split the same way
                // SetContactField does.
                if (filled.TryGetValue("name", out var name)) (filled["first_name"], filled["last_name"]) = NameSort.SplitDisplayName((string?)name);
                if (filled.Count > 0) Stamp("contact", primary, filled);
                foreach (var entity in new[] { "number", "note", "fact", "task", "link" })
                {
                    // Uuids are collected first, so this reader is closed before the Stamp writes.
                    var moved = new List<string>();
                    using (var cmd = Command($"SELECT uuid FROM {Entities[entity].Table} WHERE contact_uuid = $c", ("$c", other)))
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) moved.Add(r.GetString(0));
                    foreach (var uuid in moved) Stamp(entity, uuid, new() { ["contact_uuid"] = primary });
                }
                // The other contact is deleted only after its child rows point to the primary.
                DeleteLocal("contact", other);
            }
        });
    }

    /// <summary>A contact's <see cref="FieldColumns"/> as trimmed text, read in one query.</summary>
    private Dictionary<string, string> ContactTexts(string uuid)
    {
        // A fixed column order ties reader index i to columns[i].
        var columns = FieldColumns.Values.ToArray();
        var texts = columns.ToDictionary(c => c, _ => "");
        using var cmd = Command($"SELECT {string.Join(", ", columns)} FROM contacts WHERE uuid = $u", ("$u", uuid));
        using var r = cmd.ExecuteReader();
        // An unknown uuid leaves every field as an empty string, so a merge treats such a contact
        // as having nothing to give.
        if (r.Read())
            for (var i = 0; i < columns.Length; i++) texts[columns[i]] = Text(r, i).Trim();
        return texts;
    }
}
