using System.Net;
using System.Text.Json;

namespace PhoneCrmPc.Core.Sync;

/// <summary>Client of the news watch: the feed of items found for the watched people and companies.</summary>
public sealed class VeilleClient : ApiClientBase
{
    /// <summary>A search run queries the web for every watched entity, hence the long timeout.</summary>
    public VeilleClient(string baseUrl, string secret, HttpClient? http = null)
        : base(baseUrl, secret, http, TimeSpan.FromSeconds(120)) { }

    /// <summary>The items of the feed, as the server orders them.</summary>
    public async Task<List<VeilleFeedItem>> FetchFeedAsync(CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Get, "/api/veille/feed");
        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var items = new List<VeilleFeedItem>();
        if (doc.RootElement.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var e in arr.EnumerateArray())
                if (e.ValueKind == JsonValueKind.Object)
                    items.Add(new VeilleFeedItem((int)Num(e, "id"), Str(e, "entityKind"), Str(e, "entity"),
                        Str(e, "title"), Str(e, "url"), Str(e, "source"), Str(e, "date")));
        return items;
    }

    /// <summary>Runs a search now; the new items then come with the next feed.</summary>
    public async Task RunAsync(CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Post, "/api/veille/run");
        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>Removes an item from the feed. An item that is already gone counts as deleted.</summary>
    public async Task DeleteItemAsync(int id, CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Delete, "/api/veille/items/" + id);
        using var resp = await Http.SendAsync(req, ct);
        if (resp.StatusCode == HttpStatusCode.NotFound) return;
        resp.EnsureSuccessStatusCode();
    }
}
