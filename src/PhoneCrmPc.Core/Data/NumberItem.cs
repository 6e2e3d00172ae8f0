/*
 * Immutable record with value equality, pairing a long id with a number string and its label.
 */
namespace PhoneCrmPc.Core.Data;

public sealed record NumberItem(long Id, string Number, string Label);
