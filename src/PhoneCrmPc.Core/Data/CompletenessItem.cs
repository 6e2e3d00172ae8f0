/*
 * Immutable record of identifiers, display strings, a long AvatarColor, an int Pct and a read-only
 * Missing list.
 */
namespace PhoneCrmPc.Core.Data;

public sealed record CompletenessItem(
    string Id,
    string Uuid,
    string Name,
    string Company,
    long AvatarColor,
    string Number,
    string Email,
    string JobTitle,
    int Pct,
    IReadOnlyList<string> Missing);
