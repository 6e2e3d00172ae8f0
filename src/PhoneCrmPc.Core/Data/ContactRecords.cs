namespace PhoneCrmPc.Core.Data;

/// <summary>A timestamped note on a contact; CreatedAt is in Unix milliseconds.</summary>
public sealed record NoteItem(long Id, string Uuid, string Text, long CreatedAt);

/// <summary>A labelled fact kept on a contact (sector, location, enrichment finding…).</summary>
public sealed record FactItem(long Id, string Label, string Value);

/// <summary>A task about a contact; DueAt is null when it has no due time.</summary>
public sealed record TaskItem(long Id, string Text, long? DueAt, bool Done);

/// <summary>A tag the contacts can carry, with its shown label and colour.</summary>
public sealed record TagDef(string Key, string Label, long Color);

/// <summary>One member of a group of likely duplicates.</summary>
public sealed record DuplicateContact(string Id, string Uuid, string Name, string Company, long AvatarColor, string Number);

/// <summary>A person of a contact's circle (relative, assistant…), not a contact of their own.</summary>
public sealed record PersonItem(long Id, string Relation, string Name, string Note, string Birthday);

/// <summary>Another contact's card names this contact as one of its people.</summary>
public sealed record LinkedMention(ContactListItem Owner, PersonItem Person);

/// <summary>A contact that is likely a sibling, found through a relative they share.</summary>
public sealed record InferredSibling(ContactListItem Sibling, string Gender, string ViaName);

/// <summary>Everything the contact card shows for one contact.</summary>
public sealed class ContactDetail
{
    public string Id { get; init; } = "";
    public string Uuid { get; init; } = "";
    public string Name { get; init; } = "";
    public string Company { get; init; } = "";
    public string JobTitle { get; init; } = "";
    public string Email { get; init; } = "";
    public string Address { get; init; } = "";
    /// <summary>ISO date ("YYYY-MM-DD" or "--MM-DD"); null when unknown.</summary>
    public string? Birthday { get; init; }
    public string Bio { get; init; } = "";
    public long AvatarColor { get; init; }
    public List<NumberItem> Numbers { get; init; } = [];
    public List<LinkItem> Links { get; init; } = [];
    public List<FactItem> Facts { get; init; } = [];
    public List<TaskItem> Tasks { get; init; } = [];
}
