using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using PhoneCrmPc.Core;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.ViewModels;

namespace PhoneCrmPc;

/// <summary>The PC displays the call popup itself — listens to the server's call event
/// feed (WebSocket /ws) and brings the call screen to the foreground (toast + window).
/// Independent of PhoneLink.</summary>
public sealed class CallWatcher
{
    public static CallWatcher Instance { get; } = new();
    private CallWatcher() { }

    /// <summary>A news alert arrived on the feed — (item count, up to four entity names joined).</summary>
    public static event Action<int, string>? NewsAlert;

    private CancellationTokenSource? _cts;
    private string _wsUrl = "";
    private string _secret = "";

    public void Configure(AppSettings s)
    {
        Stop();
        // Without both a server and a secret the watcher stays stopped after the Stop above.
        if (string.IsNullOrWhiteSpace(s.ServerUrl) || string.IsNullOrWhiteSpace(s.SyncSecret)) return;
        _wsUrl = ToWebSocketUrl(s.ServerUrl);
        _secret = s.SyncSecret;
        _cts = new CancellationTokenSource();
        _ = RunAsync(_cts.Token);
    }

    public void Stop() { _cts?.Cancel(); _cts = null; }

    private static string ToWebSocketUrl(string httpUrl)
    {
        var u = httpUrl.Trim().TrimEnd('/');
        if (u.StartsWith("https://")) u = "wss://" + u["https://".Length..];
        else if (u.StartsWith("http://")) u = "ws://" + u["http://".Length..];
        return u + "/ws";
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var ws = new ClientWebSocket();
                ws.Options.SetRequestHeader("Authorization", "Bearer " + _secret);
                await ws.ConnectAsync(new Uri(_wsUrl), ct);
                // Frames longer than 8192 bytes arrive in pieces and are joined until
                // EndOfMessage.
                var buffer = new byte[8192];
                while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    using var bytes = new MemoryStream();
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                        if (r.MessageType == WebSocketMessageType.Close) break;
                        // The bytes are decoded once the message is whole, so a multi-byte UTF-8
                        // character split across chunks stays intact.
                        bytes.Write(buffer, 0, r.Count);
                    } while (!r.EndOfMessage);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    var json = Encoding.UTF8.GetString(bytes.GetBuffer(), 0, (int)bytes.Length);
                    // Handle touches bindable state, so it runs on the UI thread; Invoke also
                    // keeps messages in arrival order.
                    System.Windows.Application.Current?.Dispatcher.Invoke(() => Handle(json));
                }
            }
            catch (OperationCanceledException) { break; }
            catch { /* reconnect below */ }
            // Any dropped or failed connection retries after 3 s; cancellation during the wait
            // ends the loop.
            try { await Task.Delay(3000, ct); } catch { break; }
        }
    }

    private void Handle(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A message with no "type" is treated as a call, and a call with no "state" as
            // ringing.
            var type = root.TryGetProperty("type", out var tEl) ? tEl.GetString() : "call";
            if (type == "news") { HandleNews(root); return; }
            if (type != "call") return;
            var state = root.TryGetProperty("state", out var sEl) ? sEl.GetString() : "ringing";
            var number = root.TryGetProperty("number", out var nEl) ? nEl.GetString() ?? "" : "";
            // An ended call marks the current call of that number as ended (the header then offers
            // only its close button) and triggers a sync.
            if (state == "ended")
            {
                if (CallState.Instance.Current is { } ended && ended.Number == number) ended.State = "ended";
                _ = SyncCoordinator.Instance.SyncNowAsync();
                return;
            }
            var direction = root.TryGetProperty("direction", out var dEl) ? dEl.GetString() ?? "incoming" : "incoming";
            var name = root.TryGetProperty("name", out var pEl) ? pEl.GetString() : null;
            ShowCall(number, direction, name, state ?? "ringing");
        }
        catch { }
    }

    private void HandleNews(JsonElement root)
    {
        // A missing or zero count falls back to the number of distinct entity names, e.g. items
        // for A, A, B give 2.
        int count = root.TryGetProperty("count", out var cEl) && cEl.TryGetInt32(out var c) ? c : 0;
        var names = new List<string>();
        if (root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var it in items.EnumerateArray())
                if (it.TryGetProperty("entity", out var en) && en.GetString() is { Length: > 0 } name
                    && !names.Contains(name))
                    names.Add(name);
        if (count <= 0) count = names.Count;
        NewsAlert?.Invoke(count, string.Join(", ", names.Take(4)));
    }

    private void ShowCall(string number, string direction, string? name, string state)
    {
        var repo = SyncCoordinator.Instance.Repository;
        // Events arriving before the repository opens are dropped, not queued.
        if (repo == null) return;                               // DB not open yet
        var popup = CallState.Instance.Current;                // popup already up → refresh it; else open one
        // Matching only on number: a new call from the same number reuses the existing popup.
        if (popup != null && popup.Number == number)            // same call → just update the state
            popup.State = state;
        else
            CallState.Instance.Current = new CallPopupViewModel(repo, number, direction, name) { State = state };
        // Only the ringing phase of an incoming call raises a toast; active updates and outgoing
        // calls just refresh the header.
        if (state == "ringing" && direction == "incoming")     // arrival → desktop toast (named from contact + company)
        { var current = CallState.Instance.Current!; AppToasts.IncomingCall(current.Name, number, current.Company); }
        // The call header is bound to CallState.Instance.Current; the window may be
        // hidden in the tray, so bring it forward.
        (System.Windows.Application.Current?.MainWindow as MainWindow)?.ShowCall();
    }
}
