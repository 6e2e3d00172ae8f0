/*
 * Defines immutable value-equality records for open tasks, completed tasks and reconnect entries;
 * a task's contact fields and due time may be null.
 */
namespace PhoneCrmPc.Core.Data;

public sealed record OpenTaskItem(
    long Id,
    string Text,
    long? DueAt,
    string? ContactId,
    string? ContactName);

public sealed record DoneTaskItem(
    long Id,
    string Text,
    string? ContactId,
    string? ContactName,
    long DoneAt);

public sealed record ReconnectItem(
    string Id,
    string Name,
    long? LastMs,
    string Uuid,
    long Color);
