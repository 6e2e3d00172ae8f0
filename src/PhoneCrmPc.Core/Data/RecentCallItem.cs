/*
 * Immutable positional record holding one recent call's number, contact fields, direction, answer
 * state, duration and timestamp.
 */
using Microsoft.Data.Sqlite;

namespace PhoneCrmPc.Core.Data;

/// <summary>
/// Blocked defaults to null when omitted, and value equality compares all twelve properties.
/// </summary>
public sealed record RecentCallItem(
    long Id,
    string Number,
    string CallName,
    string ContactName,
    string ContactId,
    bool Incoming,
    bool Answered,
    int DurationSec,
    long CreatedAt,
    string ContactUuid,
    long AvatarColor,
    string? Blocked = null
);
