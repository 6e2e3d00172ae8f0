namespace PhoneCrmPc.Core.Data;

/// <summary>
/// Company card with its manual overrides applied on top of the extracted columns.
/// </summary>
public sealed record CompanyRecord(
    long Id,
    string Uuid,
    string Name,
    string Bio,
    string Sector,
    string SizeLabel,
    string Hq,
    string Website,
    List<CompanyFact> Facts)
{
    /// <summary>
    /// Redeclaring the positional Facts as an init property keeps the constructor argument as its
    /// value but lets a with-expression swap in a different list.
    /// </summary>
    public List<CompanyFact> Facts { get; init; } = Facts;

    /// <summary>
    /// Pipeline and DealValue sit outside the constructor, so a record built without an initializer
    /// leaves both null.
    /// </summary>
    public string? Pipeline { get; init; }
    public long? DealValue { get; init; }

    /// <summary>Editable column -> source uuid; empty when the value is operator-provided only.</summary>
    public Dictionary<string, string> FieldSources { get; init; } = new();

    /// <summary>Source of an editable column, or "" when none is linked.</summary>
    public string SourceOf(string column) =>
        FieldSources.TryGetValue(column, out var source) ? source : "";
}

/// <summary>One timestamped company note, shown on the company card and timeline.</summary>
public sealed record CompanyNoteItem(long Id, string Uuid, string Text, long At);

/// <summary>Everything the company card shows for one company.</summary>
public sealed class CompanySummary
{
    public string Name { get; init; } = "";
    public CompanyRecord? Record { get; set; }
    public List<CompanyMemberItem> Members { get; } = [];
    /// <summary>
    /// Counts are keyed by pipeline stage; a stage with no companies may have no entry.
    /// </summary>
    public Dictionary<string, int> PipelineCounts { get; } = new();
    public long Forecast { get; set; }
    public List<OpenTaskItem> OpenTasks { get; } = [];
    /// <summary>
    /// Null when no exchange has been recorded.
    /// </summary>
    public long? LastExchangeAt { get; set; }
    public List<CompanyActivityRow> Activity { get; } = [];
    public List<CompanyNoteItem> CompanyNotes { get; } = [];
    public List<CompanySiteAddress> Addresses { get; } = [];
    public List<ContactListItem> MissingAddress { get; } = [];
}

/// <summary>One fact kept on a company card.</summary>
public sealed record CompanyFact(long Id, string Label, string Value);

/// <summary>A contact that works at the company.</summary>
public sealed record CompanyMemberItem(string Id, string Uuid, string Name, string JobTitle, long AvatarColor);

/// <summary>One line of the company's activity timeline.</summary>
public sealed record CompanyActivityRow(string Kind, string Text, long At, string? ContactId);

/// <summary>One postal address of a company site.</summary>
public sealed record CompanySiteAddress(string Label, string Address);
