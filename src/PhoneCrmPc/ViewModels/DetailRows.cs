// ViewModel rows for the read-only Contact detail view. Every row is
// built from the data layer here, so no Data type ever leaks into the XAML —
// the DataTemplates bind only these strings.
using PhoneCrmPc.Core;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.Localization;

namespace PhoneCrmPc.ViewModels;

public sealed class PersonRow
{
    public long Id { get; }
    public string Relation { get; }
    public string Name { get; }
    public string Note { get; }
    public string BirthdayDisplay { get; }
    public bool HasBirthday { get; }
    public bool HasNote { get; }
    /// <summary>Id of the already-linked CRM contact, or null.</summary>
    public string? LinkedContactId { get; }
    public bool IsLinked => LinkedContactId != null;
    /// <summary>The contact uuid we can match them to, or null.</summary>
    public string? LinkableUuid { get; }
    public bool CanLink => LinkableUuid != null;

    public PersonRow(PersonItem p, ContactListItem? linked = null, ContactListItem? linkable = null)
    {
        Id = p.Id;
        Relation = p.Relation;
        Name = p.Name;
        Note = p.Note;
        // DateField.Format decides the shown text; HasBirthday follows that output rather than the
        // stored value.
        BirthdayDisplay = DateField.Format(p.Birthday);
        HasBirthday = !string.IsNullOrEmpty(BirthdayDisplay);
        // Whitespace-only notes count as absent, while Note itself keeps the raw text.
        HasNote = !string.IsNullOrWhiteSpace(p.Note);
        LinkedContactId = linked?.Id;
        // An empty uuid is folded to null so CanLink stays false for a linkable contact without
        // one.
        LinkableUuid = string.IsNullOrEmpty(linkable?.Uuid) ? null : linkable!.Uuid;
    }
}

public sealed class DateRow
{
    public long Id { get; }
    public string Label { get; }
    public string DateDisplay { get; }
    public string Suffix { get; }

    public DateRow(ImportantDateItem d)
    {
        Id = d.Id;
        Label = d.Label;
        DateDisplay = DateField.Format(d.Date);
        // The suffix is empty for one-off dates, so the view can bind it unconditionally.
        Suffix = d.Recurring ? Loc.Instance.T("pcContactDateRecurringSuffix") : "";
    }
}

public sealed class EmailRow
{
    public long Id { get; }
    public string Value { get; }
    public string Label { get; }

    public EmailRow(EmailItem e)
    {
        Id = e.Id;
        Value = e.Value;
        Label = e.Label;
    }
}
