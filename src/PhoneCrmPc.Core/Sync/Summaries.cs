namespace PhoneCrmPc.Core.Sync;

/// <summary>Résumé d'un fait / d'une information, rattaché à une personne ou à la société (idées hors interlocuteur).</summary>
public sealed record MeetingFact(string Personne, string Fait, string Extrait);

/// <summary>Résumé structuré d'une réunion transcrite : compte rendu, décisions, engagements,
/// éléments nouveaux positionnés, faits et points en suspens.</summary>
public sealed class MeetingSummary
{
    /// <summary>Vrai si rien d'utile n'a été dégagé (réunion vide, mal entendue…).</summary>
    public bool IsEmpty =>
        Resume.Trim().Length == 0
        && Decisions.Count == 0
        && Engagements.Count == 0
        && FaitsPersonnes.Count == 0
        && FaitsSociete.Count == 0;

    /// <summary>
    /// The title is also ignored by IsEmpty, so a titled summary with nothing else is empty.
    /// </summary>
    public string Titre { get; init; } = "";          // phrase courte = sujet principal
    public string Resume { get; init; } = "";          // paragraphe : compte rendu détaillé
    public List<string> Decisions { get; init; } = new();               // « quoi — pourquoi »
    public List<MeetingCommitment> Engagements { get; init; } = new(); // « qui, quoi, quand »
    public List<MeetingFact> FaitsPersonnes { get; init; } = new();    // élément nouveau, rattaché à une personne
    /// <summary>
    /// For company facts, Personne holds the topic rather than a person's name.
    /// </summary>
    public List<MeetingFact> FaitsSociete { get; init; } = new();       // élément nouveau sans rapport à un interlocuteur ; Personne porte le thème
    /// <summary>
    /// Open questions are left out of IsEmpty, so a summary holding only these still counts as
    /// empty.
    /// </summary>
    public List<string> PointsEnSuspens { get; init; } = new();        // « question — pourquoi c'est en suspens »
}

/// <summary>Une réunion transcrite par le service cloud.</summary>
public sealed class Meeting
{
    public string Id { get; init; } = "";
    public DateTime StartedAt { get; init; }
    public int DurationSec { get; init; }
    public string Title { get; init; } = "";
    public List<MeetingSegment> Transcript { get; init; }
    public MeetingSummary? Summary { get; init; }
    /// <summary>
    /// Must stay one of these exact lowercase strings, because IsDone, IsFailed and IsWorking
    /// compare them literally.
    /// </summary>
    public string State { get; init; } = "queued";        // queued, uploaded, running, done ou error
    public string Error { get; init; } = "";
    public string Lang { get; init; } = "";                // langue détectée ou imposée, "" tant que ce n'est pas connu
    public string CompanyName { get; init; } = "";         // entreprise identifiée comme interlocutrice, "" si inconnue
    public List<MeetingParticipant> Participants { get; init; } = new(); // participants identifiés
    public List<MeetingVoice> Speakers { get; init; } = new(); // locuteurs distingués

    public bool IsDone => State == "done";
    public bool IsFailed => State == "error";
    /// <summary>
    /// Only these three states count as in progress, so an unlisted State string reads as neither
    /// working, done nor failed.
    /// </summary>
    public bool IsWorking => State is "queued" or "running" or "uploaded";
}

/// <summary>Droit d'accès aux transcriptions.</summary>
public sealed record MeetingAccess(bool Allowed, string Reason, int? DaysLeft, int Credits)
{
    /// <summary>Sentinelle pour un utilisateur jamais activé sur le service.</summary>
    public static readonly MeetingAccess Unknown = new(false, "inactive", null, 0);

    /// <summary>
    /// This tests Reason alone, so any access whose reason is "inactive" counts as never activated,
    /// not just the Unknown sentinel.
    /// </summary>
    public bool NeverActivated => Reason == "inactive";
}
