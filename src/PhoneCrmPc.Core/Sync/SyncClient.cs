/*
 * Sends pending local changes and asks for remote ones in a single POST, then parses the reply
 * into changes, a next cursor and a more-to-come flag. The response goes to NoteSubscriptionAsync
 * before its status is checked, so a rejection carries whether the subscription expired. HLC
 * values and cursors travel as decimal strings and are parsed back to long.
 */
namespace PhoneCrmPc.Core.Sync;

using System.Net.Http;
using System.Text;
using System.Text.Json;

/// <summary>Client du serveur de sync : POST /api/sync.</summary>
public sealed class SyncClient : ApiClientBase
{
    public SyncClient(string baseUrl, string secret, HttpClient? http = null) : base(baseUrl, secret, http) { }

    /// <summary>Envoie mes changements en attente + demande ceux arrivés depuis <paramref name="since"/> —
    /// tout en un aller-retour. Lève un <see cref="SyncRejectedException"/> si le serveur refuse le lot
    /// (réponse non-2xx).</summary>
    public async Task<SyncResult> SyncAsync(string deviceId, long since,
        IReadOnlyList<PendingChange> changes, CancellationToken ct = default)
    {
        var changesPayload = new List<Dictionary<string, object?>>(changes.Count);
        foreach (var c in changes)
        {
            // The hlc is sent as a string, and the data key is left out entirely when a change has
            // no data.
            var item = new Dictionary<string, object?>
            {
                ["entity"] = c.Entity, ["rowUuid"] = c.RowUuid, ["op"] = c.Op, ["hlc"] = c.Hlc.ToString(),
            };
            if (c.Data != null) item["data"] = c.Data;
            changesPayload.Add(item);
        }
        // The since cursor is sent as a string, matching how the cursor comes back.
        var body = new Dictionary<string, object?>
        {
            ["deviceId"] = deviceId,
            ["since"] = since.ToString(),
            ["changes"] = changesPayload,
        };
        using var req = JsonPost("/api/sync", body);
        using var resp = await Http.SendAsync(req, ct);
        // Runs before the success check so that non-2xx replies are also seen, and its result goes
        // into the exception.
        var subscriptionExpired = await NoteSubscriptionAsync(resp, ct);
        if (!resp.IsSuccessStatusCode)
            throw new SyncRejectedException((int)resp.StatusCode, subscriptionExpired);
        var json = await resp.Content.ReadAsStringAsync(ct);
        // Since is passed so that the cursor stays unchanged when the reply has none.
        return Parse(json, since);
    }

    private static SyncResult Parse(string json, long since)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var changes = new List<RemoteChange>();
        if (root.TryGetProperty("changes", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var c in arr.EnumerateArray())
            {
                // A change missing entity, rowUuid, op or hlc throws from GetProperty, and a
                // non-numeric hlc throws from long.Parse; nothing here catches either. Null
                // strings become "" and a null hlc becomes 0.
                var rc = new RemoteChange
                {
                    Entity = c.GetProperty("entity").GetString() ?? "",
                    RowUuid = c.GetProperty("rowUuid").GetString() ?? "",
                    Op = c.GetProperty("op").GetString() ?? "",
                    Hlc = long.Parse(c.GetProperty("hlc").GetString() ?? "0"),
                };
                // Data is kept only when it is a JSON object; otherwise rc.Data is left unset.
                if (c.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object)
                {
                    var dict = new Dictionary<string, object?>();
                    foreach (var p in d.EnumerateObject())
                        dict[p.Name] = ToClr(p.Value);
                    rc.Data = dict;
                }
                changes.Add(rc);
            }
        }
        var cursor = since;
        // Only a string cursor is read, so a numeric one leaves the cursor at since.
        if (root.TryGetProperty("cursor", out var cur) && cur.ValueKind == JsonValueKind.String)
            cursor = long.Parse(cur.GetString() ?? since.ToString());
        // True only for a literal JSON true.
        var hasMore = root.TryGetProperty("hasMore", out var hm) && hm.ValueKind == JsonValueKind.True;
        return new SyncResult { Changes = changes, Cursor = cursor, HasMore = hasMore };
    }

    /// <summary>
    /// Integers that fit in 64 bits become long, other numbers become double (1.5 stays 1.5).
    /// Booleans become 1L and 0L, and arrays or objects are kept as raw JSON text.
    /// </summary>
    private static object? ToClr(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDouble(),
        JsonValueKind.True => 1L,
        JsonValueKind.False => 0L,
        JsonValueKind.Null => null,
        _ => e.GetRawText(),
    };
}

/// <summary>Le serveur a refusé le lot de changements (code HTTP non-2xx).</summary>
public sealed class SyncRejectedException : Exception
{
    public int StatusCode { get; }
    public bool SubscriptionExpired { get; }
    public SyncRejectedException(int code, bool subscriptionExpired = false)
        : base($"sync rejeté ({code})") { StatusCode = code; SubscriptionExpired = subscriptionExpired; }
}
