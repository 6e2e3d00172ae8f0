/*
 * Checks Repository, the local contact store, each test on its own database file under the temp
 * folder. It covers lookup by number and uuid, notes, sorting and search, completeness, duplicate
 * merge, and the sync log. That log queues local writes with an Hlc value, applies remote batches
 * by comparing Hlc, and keeps the device id, cursor and clock across reopening.
 */
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.Core.Sync;

namespace PhoneCrmPc.Core.Tests;

public sealed class RepositoryTests
{
    /// <summary>
    /// A fresh directory for each call keeps repositories from sharing a file. Repository is given
    /// a path whose folder does not exist yet.
    /// </summary>
    internal static Repository NewRepo() =>
        new(Path.Combine(Path.GetTempPath(), "pcrm-test-" + Guid.NewGuid().ToString("N"), "crm.db"));

    internal static string AddContact(Repository repo, string name, string company = "", string? number = null)
    {
        // InsertContactLocal returns a uuid, and ContactIdByUuid turns it into the id the other
        // methods take.
        var id = repo.ContactIdByUuid(repo.InsertContactLocal(name, company))!;
        if (number != null) repo.AddNumber(id, number, "mobile");
        return id;
    }

    [Fact]
    public void InsertedContactIsFoundByNumberInBothFormsAndShowsItsDetail()
    {
        var repo = NewRepo();
        var id = AddContact(repo, "Jean Dupont", "Acme", "06 12 34 56 78");
        repo.SetContactField(id, "birthday", "8/3/1987");
        repo.AddFact(id, "Secteur", "BTP");
        repo.AddLink(id, "linkedin", "https://linkedin.com/in/jdupont");

        Assert.Equal(id, repo.ContactIdByNumber("+33 6 12 34 56 78"));
        Assert.Equal(id, repo.ContactIdByNumber("0612345678"));
        // A number is found in national or +33 form, but another country code does not match.
        Assert.Null(repo.ContactIdByNumber("+44 6 12 34 56 78"));
        var d = repo.GetContactDetail(id)!;
        Assert.Equal(("Jean Dupont", "Acme", "1987-03-08"), (d.Name, d.Company, d.Birthday));
        Assert.Equal("06 12 34 56 78", Assert.Single(d.Numbers).Number);
        Assert.Equal("BTP", Assert.Single(d.Facts).Value);
        Assert.Equal("linkedin", Assert.Single(d.Links).Kind);
        Assert.Null(repo.GetContactDetail("999"));
    }

    [Fact]
    public void NotesComeBackNewestFirst()
    {
        var repo = NewRepo();
        var id = AddContact(repo, "Anne Martin");
        repo.AddNote(id, "first");
        var second = repo.AddNote(id, "second");
        Assert.Equal(["second", "first"], repo.GetNotes(id).Select(n => n.Text));
        Assert.Equal(second.Id, repo.GetNotes(id)[0].Id);
        // Adding a note to an unknown contact id throws instead of creating an orphan note.
        Assert.Throws<ArgumentException>(() => repo.AddNote("424242", "lost"));
    }

    [Fact]
    public void ContactsAreSortedByTheChosenOrderAndFilteredByNameCompanyOrNumber()
    {
        var repo = NewRepo();
        AddContact(repo, "Zoé Abel", "Bâtiments");
        AddContact(repo, "Adam de Zeller", number: "01 23 45 67 89");
        // The default order sorts by first name, so Adam comes before Zoé.
        Assert.Equal(["Adam de Zeller", "Zoé Abel"], repo.GetContacts().Select(c => c.Name));
        // Sorting by last name skips the particle, so Abel comes before Zeller.
        Assert.Equal(["Zoé Abel", "Adam de Zeller"],
            NameSortScope(NameSort.OrderLast, () => repo.GetContacts().Select(c => c.Name).ToList()));
        // Search ignores case and accents and matches part of the company; a spaced fragment of a
        // number also matches.
        Assert.Equal("Zoé Abel", Assert.Single(repo.GetContacts("batiment")).Name);
        Assert.Equal("Adam de Zeller", Assert.Single(repo.GetContacts("01 23 45")).Name);
    }

    /// <summary>
    /// Sets the process-wide order for one call, and the finally block restores it even if f
    /// throws, so later tests see the old order.
    /// </summary>
    private static T NameSortScope<T>(string order, Func<T> f)
    {
        var old = NameSort.CurrentOrder;
        NameSort.CurrentOrder = order;
        try { return f(); } finally { NameSort.CurrentOrder = old; }
    }

    [Fact]
    public void CompletenessRanksTheLeastCompleteFirstAndNamesTheMissingFields()
    {
        var repo = NewRepo();
        var full = AddContact(repo, "Full Person", "Acme", "0600000001");
        foreach (var (k, v) in new[] { ("email", "f@acme.fr"), ("job_title", "CEO"), ("address", "1 rue X"), ("birthday", "01/01/1980"), ("bio", "…") })
            repo.SetContactField(full, k, v);
        AddContact(repo, "Bare Person");

        var ranking = repo.GetCompletenessRanking();
        Assert.Equal(["Bare Person", "Full Person"], ranking.Select(r => r.Name));
        Assert.Equal(0, ranking[0].Pct);
        // A name alone scores 0%. Missing lists the seven fields in a fixed order under camelCase
        // names.
        Assert.Equal(["number", "email", "company", "jobTitle", "address", "birthday", "bio"], ranking[0].Missing);
        Assert.Equal((100, 0), (ranking[1].Pct, ranking[1].Missing.Count));
        // Only known columns can be set; any other field name throws.
        Assert.Throws<ArgumentException>(() => repo.SetContactField(full, "avatar_color", "1"));
    }

    [Fact]
    public void DuplicatesShareANameKeyOrANumberAndMergeKeepsEverythingOnThePrimary()
    {
        var repo = NewRepo();
        var a = AddContact(repo, "Jean Dupont", number: "06 12 34 56 78");
        var b = AddContact(repo, "Dupont Jean", "Other Co");
        var c = AddContact(repo, "J. D.", number: "+33612345678");
        AddContact(repo, "Someone Else", number: "0700000000");
        repo.AddNote(b, "from b");
        repo.SetContactField(c, "email", "jd@x.fr");
        repo.SetContactField(c, "company", "Third Co");

        var group = Assert.Single(repo.FindDuplicateGroups());
        // a and b share a name key with the words swapped, and c shares a's number in
        // international form. The fourth contact matches nothing, so the three form one group.
        Assert.Equal([a, b, c], group.Select(m => m.Id));

        repo.MergeContacts(a, [b, c]);
        // Fields the kept card had empty take the first value among the others; its own stay.
        var merged = repo.GetContactDetail(a)!;
        // a keeps its name. Its empty company takes b's value rather than c's, and its email comes
        // from c.
        Assert.Equal(("Jean Dupont", "Other Co", "jd@x.fr"), (merged.Name, merged.Company, merged.Email));
        Assert.Null(repo.GetContactDetail(b));
        Assert.Null(repo.GetContactDetail(c));
        // a's number and c's +33 form of it are both kept.
        Assert.Equal(2, repo.GetContactDetail(a)!.Numbers.Count);
        Assert.Equal("from b", Assert.Single(repo.GetNotes(a)).Text);
        Assert.Empty(repo.FindDuplicateGroups());
    }

    [Fact]
    public void LocalWritesQueueChangesAndRemoteChangesApplyLastWriterWins()
    {
        var repo = NewRepo();
        var id = AddContact(repo, "Anne Martin", "Acme");
        var uuid = repo.GetContactDetail(id)!.Uuid;
        // The local insert is queued once as a contact upsert carrying the full row.
        var pending = repo.PendingChanges(10);
        var insert = Assert.Single(pending);
        Assert.Equal(("contact", uuid, "upsert"), (insert.Entity, insert.RowUuid, insert.Op));
        Assert.Equal("Acme", insert.Data!["company"]);
        // MarkSynced with that seq removes the change from the queue.
        repo.MarkSynced(insert.Seq);
        Assert.Empty(repo.PendingChanges(10));

        // An older remote write loses; a newer one wins; neither is queued again.
        repo.ApplyRemoteBatch([new RemoteChange { Entity = "contact", RowUuid = uuid, Op = "upsert", Hlc = insert.Hlc - 1,
            Data = new() { ["company"] = "Old Co" } }]);
        Assert.Equal("Acme", repo.GetContactDetail(id)!.Company);
        // This is the time one minute ahead in milliseconds, shifted left 16 bits, so it is above
        // any Hlc the repository makes now.
        var later = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60_000) << 16;
        // In one batch, a newer update, a new contact, and a number linked to that contact by
        // contact_uuid are all applied.
        repo.ApplyRemoteBatch([
            new RemoteChange { Entity = "contact", RowUuid = uuid, Op = "upsert", Hlc = later, Data = new() { ["company"] = "New Co" } },
            new RemoteChange { Entity = "contact", RowUuid = "remote-1", Op = "upsert", Hlc = later, Data = new() { ["name"] = "Remote Person" } },
            new RemoteChange { Entity = "number", RowUuid = "remote-n", Op = "upsert", Hlc = later,
                Data = new() { ["contact_uuid"] = "remote-1", ["number"] = "07 11 22 33 44" } },
        ]);
        Assert.Equal("New Co", repo.GetContactDetail(id)!.Company);
        Assert.Equal(repo.ContactIdByUuid("remote-1"), repo.ContactIdByNumber("+33711223344"));
        Assert.Empty(repo.PendingChanges(10));

        // A local edit after that sorts after the remote clock; a remote delete older than it loses.
        repo.SetContactField(id, "company", "Mine");
        // The local edit's Hlc moves past the remote value, even though the wall clock is a minute
        // behind it.
        Assert.True(Assert.Single(repo.PendingChanges(10)).Hlc > later);
        // The delete at later+1 loses to the local edit above it.
        repo.ApplyRemoteBatch([new RemoteChange { Entity = "contact", RowUuid = uuid, Op = "delete", Hlc = later + 1 }]);
        Assert.NotNull(repo.GetContactDetail(id));
        repo.ApplyRemoteBatch([new RemoteChange { Entity = "contact", RowUuid = "remote-1", Op = "delete", Hlc = later + 1 }]);
        Assert.Null(repo.ContactIdByUuid("remote-1"));
        // This upsert's Hlc is older than the delete's, so the removed contact is not brought
        // back.
        repo.ApplyRemoteBatch([new RemoteChange { Entity = "contact", RowUuid = "remote-1", Op = "upsert", Hlc = later, Data = new() { ["name"] = "Back" } }]);
        Assert.Null(repo.ContactIdByUuid("remote-1"));
    }

    [Fact]
    public void DeviceIdCursorAndClockSurviveReopening()
    {
        // The path is built here so a second Repository can open the same file.
        var path = Path.Combine(Path.GetTempPath(), "pcrm-test-" + Guid.NewGuid().ToString("N"), "crm.db");
        var first = new Repository(path);
        AddContact(first, "A");
        first.SetCursor(42);
        var hlc = first.PendingChanges(1)[0].Hlc;
        var again = new Repository(path);
        Assert.Equal((first.DeviceId, 42L), (again.DeviceId, again.GetCursor()));
        AddContact(again, "B");
        // Index 1 is B's insert, because A's change is still pending. Its Hlc is above A's after
        // reopening.
        Assert.True(again.PendingChanges(10)[1].Hlc > hlc);
    }
}
