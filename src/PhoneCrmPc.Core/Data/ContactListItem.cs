/*
 * Immutable contact record with value equality; FirstName and LastName default to empty strings
 * when omitted.
 */
namespace PhoneCrmPc.Core.Data;

public sealed record ContactListItem(
    string Id,
    string Uuid,
    string Name,
    string Company,
    long AvatarColor,
    string FirstName = "",
    string LastName = "");
