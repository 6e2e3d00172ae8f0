/*
 * Declares immutable positional records, each holding one editable row with a long Id, and
 * compares them by value, so two items with identical fields are equal.
 */
namespace PhoneCrmPc.Core.Data;

// ---------------------------------------------------------------------------
// Editor DTOs.
// ---------------------------------------------------------------------------

public sealed record ImportantDateItem(long Id, string Label, string Date, bool Recurring, string Note);
public sealed record EmailItem(long Id, string Value, string Label);
/// <summary>
/// The record runs no checks, so any address part may arrive empty.
/// </summary>
public sealed record AddressItem(long Id, string Street, string PostalCode, string City, string Country, string Label);
public sealed record LinkItem(long Id, string Kind, string Value);
public sealed record CustomFieldItem(long Id, string Label, string Value);
