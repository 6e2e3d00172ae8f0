namespace PhoneCrmPc.Core.Sync;

/// <summary>Une entrée du fil d'actualité de la Veille.</summary>
public sealed record VeilleFeedItem(
    int Id, string EntityKind, string Entity, string Title, string Url, string Source, string Date);
