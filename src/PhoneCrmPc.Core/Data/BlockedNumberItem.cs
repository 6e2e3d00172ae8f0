/*
 * Immutable record holding one blocked number, its normalized form, and report count.
 */
namespace PhoneCrmPc.Core.Data;

public sealed record BlockedNumberItem(
    long Id,
    string Number,
    string NumberNormalized,
    string Name,
    string Reason,
    long ReportCount,
    long CreatedAt);
