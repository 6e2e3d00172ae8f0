namespace PhoneCrmPc.Core.Sync;

/// <summary>A person taking part in a meeting, linked to a CRM contact when ContactUuid is set.</summary>
public sealed record MeetingParticipant(string Nom, string ContactUuid);

/// <summary>One transcript segment, in seconds from the start of the recording.</summary>
public sealed record MeetingSegment(double Start, double End, string Text)
{
    /// <summary>Key of the speaker who says it; "" when unknown.</summary>
    public string Speaker { get; init; } = "";
}

/// <summary>A speaker told apart in a meeting: key, name given to it, and how much it spoke.</summary>
public sealed class MeetingVoice
{
    public string Cle { get; init; } = "";
    public string Nom { get; init; } = "";
    public string ContactUuid { get; init; } = "";
    /// <summary>True when the name came from voice recognition rather than from the user.</summary>
    public bool Auto { get; init; }
    public int Tours { get; init; }
    public double Secondes { get; init; }
}

/// <summary>A commitment taken in a meeting: who, what, by when, and the words that say it.</summary>
public sealed record MeetingCommitment(string Qui, string Quoi, string Quand, string Extrait);

/// <summary>A voice of the library, recognized in later meetings; UpdatedAt is null when unknown.</summary>
public sealed record EnrolledVoice(string Id, string Label, string ContactUuid, string DeviceId, int Samples, DateTime? UpdatedAt);
