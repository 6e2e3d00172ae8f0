namespace PhoneCrmPc.Core.Sync;

/// <summary>A local write waiting to be sent to the server; Seq orders the queue.</summary>
public sealed class PendingChange
{
    public long Seq { get; init; }
    public string Entity { get; init; } = "";
    public string RowUuid { get; init; } = "";
    /// <summary>"upsert" or "delete".</summary>
    public string Op { get; init; } = "";
    public long Hlc { get; init; }
    /// <summary>The row's columns; null for a delete.</summary>
    public Dictionary<string, object?>? Data { get; init; }
}

/// <summary>A change made on another device, as the server relays it.</summary>
public sealed class RemoteChange
{
    public string Entity { get; set; } = "";
    public string RowUuid { get; set; } = "";
    public string Op { get; set; } = "";
    public long Hlc { get; set; }
    public Dictionary<string, object?>? Data { get; set; }
}

/// <summary>The server's reply to one sync exchange.</summary>
public sealed class SyncResult
{
    public List<RemoteChange> Changes { get; init; } = [];
    public long Cursor { get; init; }
    public bool HasMore { get; init; }
}
