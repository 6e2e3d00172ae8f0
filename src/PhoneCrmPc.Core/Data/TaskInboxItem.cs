/*
 * Immutable record with a long Id, three strings and a DueAt that may be null.
 */
namespace PhoneCrmPc.Core.Data;

public sealed record TaskInboxItem(long Id, string Uuid, string Provider, string Title, long? DueAt);
