// ViewModel rows for the Contact detail view's addresses + links. Built
// from the data layer here, so no Data type leaks into the XAML.
using System.Collections.Generic;
using System.Linq;
using PhoneCrmPc.Core;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.Localization;

namespace PhoneCrmPc.ViewModels;

/// <summary>One family-circle row: a linked contact (in the linking constellation),
/// the related contact's id, a headline, and an optional detail line. Not a record —
/// its fields are read in XAML.</summary>
public sealed class RelatedRow
{
    /// <summary>
    /// Id of the contact the row opens; for a mention it is the owner, for a sibling the inferred
    /// sibling.
    /// </summary>
    public string ContactId { get; }
    public string Title { get; }
    public string Subtitle { get; }
    /// <summary>
    /// Mention and Colleague rows pass an empty subtitle, so only Sibling rows show a detail line.
    /// </summary>
    public bool HasSubtitle => !string.IsNullOrEmpty(Subtitle);

    /// <summary>
    /// Private so rows are only built through the three factories, each fixing its own wording.
    /// </summary>
    private RelatedRow(string contactId, string title, string subtitle)
    {
        ContactId = contactId; Title = title; Subtitle = subtitle;
    }

    // Wording matches Android's Me-hub relation rows (they share the same dictionary):
    // "<Relation> of — <name>" for an explicit reverse, and the backend's gender
    // inference (brother/sister/sibling) for a likely sibling.
    /// <summary>"Anna — daughter of" — this person names the owner as their relation.</summary>
    public static RelatedRow Mention(LinkedMention m) => new(
        m.Owner.Id,
        string.IsNullOrEmpty(m.Person.Relation)
            ? m.Owner.Name
            : Loc.Instance.T("reciprocalOf", new Dictionary<string, object?>
              {
                  ["relation"] = m.Person.Relation,
                  ["name"] = m.Owner.Name,
              }),
        "");

    /// <summary>"Mark — brother", with the triggering relative as the detail line.</summary>
    public static RelatedRow Sibling(InferredSibling s) => new(
        s.Sibling.Id,
        $"{s.Sibling.Name} — " + Loc.Instance.T(s.Gender switch
        {
            "m" => "relationBrother",
            "f" => "relationSister",
            _ => "relationSibling",
        }),
        Loc.Instance.T("inferredVia", new Dictionary<string, object?> { ["name"] = s.ViaName }));

    /// <summary>A colleague by name (grouped by company in the view).</summary>
    public static RelatedRow Colleague(ContactListItem c) => new(c.Id, c.Name, "");
}

/// <summary>
/// One postal address for the detail view, with its parts already joined for display.
/// </summary>
public sealed class AddressRow
{
    public long Id { get; }
    public string OneLine { get; }
    public string Label { get; }

    public AddressRow(AddressItem a)
    {
        Id = a.Id;
        Label = a.Label;
        // Blank or whitespace-only parts are dropped so no empty segments or doubled commas
        // appear, e.g. street "Main St 1", empty postal code, city "Bern" gives "Main St 1, Bern".
        var parts = new[] { a.Street, a.PostalCode, a.City, a.Country }
            .Where(s => !string.IsNullOrWhiteSpace(s));
        // An address with every part blank yields an empty line, not null.
        OneLine = string.Join(", ", parts);
    }
}

/// <summary>
/// One stored web or social link, carrying the raw kind beside its display caption.
/// </summary>
public sealed class LinkRow
{
    public long Id { get; }
    public string Kind { get; }
    public string Value { get; }
    /// <summary>
    /// Resolved once here, so a language change after construction is not reflected until the row
    /// is rebuilt.
    /// </summary>
    public string KindLabel { get; }

    public LinkRow(LinkItem l)
    {
        Id = l.Id;
        Kind = l.Kind;
        Value = l.Value;
        KindLabel = LabelFor(l.Kind);
    }

    // The localized picker caption for a stored link kind ("instagram" → "Instagram",
    // "other" → "Other (label)"); shared with the detail view's row display.
    public static string LabelFor(string kind) => kind switch
    {
        "website" => Loc.Instance.T("pcContactLinkWebsite"),
        "linkedin" => "LinkedIn",
        "instagram" => "Instagram",
        "x" => "X",
        "facebook" => "Facebook",
        "whatsapp" => "WhatsApp",
        "telegram" => "Telegram",
        "signal" => "Signal",
        _ => Loc.Instance.T("pcContactLinkOther"),
    };
}

/// <summary>One option in the add-link dialog's kind combobox (value + display
/// label).</summary>
public sealed record LinkKindOption(string Value, string Label);
