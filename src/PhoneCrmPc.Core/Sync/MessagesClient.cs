using System.Text.Json;

namespace PhoneCrmPc.Core.Sync;

/// <summary>Reads the SMS threads that the phone relays to the server.</summary>
public sealed class MessagesClient : ApiClientBase
{
    /// <summary>One SMS of a thread; Incoming is false for a message the user sent.</summary>
    public sealed record SmsItem(string Number, string Body, bool Incoming, long At);

    public MessagesClient(string baseUrl, string secret, HttpClient? http = null)
        : base(baseUrl, secret, http, TimeSpan.FromSeconds(15)) { }

    /// <summary>The last <paramref name="limit"/> messages exchanged with this number, oldest first.</summary>
    public async Task<List<SmsItem>> ThreadAsync(string number, int limit = 100, CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Get,
            $"/api/messages/thread?number={Uri.EscapeDataString(number)}&limit={limit}");
        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var list = new List<SmsItem>();
        if (doc.RootElement.TryGetProperty("messages", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var m in arr.EnumerateArray())
                if (m.ValueKind == JsonValueKind.Object)
                    list.Add(new SmsItem(Str(m, "number"), Str(m, "body"),
                        m.TryGetProperty("incoming", out var i) && i.ValueKind == JsonValueKind.True,
                        (long)Num(m, "at")));
        return list;
    }
}
