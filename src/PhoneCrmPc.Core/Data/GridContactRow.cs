namespace PhoneCrmPc.Core.Data;

/// <summary>Minimal projection for the contacts grid.</summary>
public sealed record GridContactRow(
    string Id,
    string Uuid,
    string Name,
    long AvatarColor,
    string Company,
    string Tags,
    string? Number,
    string? Email,
    string? Birthday,
    string? Address,
    string? JobTitle,
    int? KeepInTouchDays,
    int NotesCount,
    string? Language = null,
    string? Pipeline = null,
    long? PipelineSince = null,
    bool Archived = false,
    string? AddressForm = null,
    long? DealValue = null,
    string FirstName = "",
    string LastName = "");
