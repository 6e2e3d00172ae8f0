namespace PhoneCrmPc.Core.Sync;

/// <summary>
/// Donnée remontée par le téléphone, prête à être posée dans le CRM, avec sa provenance.
/// </summary>
public sealed record FoundItem(string Value, string Label, string Source);
