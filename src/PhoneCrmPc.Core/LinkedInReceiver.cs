using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

namespace PhoneCrmPc.Core;

/// <summary>
/// Receives LinkedIn page text (linkedin.com/in/*) from the connector extension. The UI text is written
/// in French and MUST reach the app as UTF-8 — the WebView marshals string
/// parameters as ANSI, which turns "œ" into "?". HttpListener
/// hands us the raw bytes, so the body is decoded here and delivered
/// through the Received callback.
/// </summary>
public sealed class LinkedInReceiver : IDisposable
{
    /// <summary>
    /// Tried in order, and the first free one wins; the extension has to probe the same list to
    /// find the app.
    /// </summary>
    public static readonly int[] Ports = { 8987, 8988, 8989 };

    public int? Port { get; private set; }
    private HttpListener? _listener;

    /// <summary>(url, title, text).</summary>
    public Action<string, string, string>? Received;

    public void Start()
    {
        foreach (var p in Ports)
        {
            var l = new HttpListener();
            // Bound to the loopback address only, so only this machine can reach the listener.
            l.Prefixes.Add($"http://127.0.0.1:{p}/");
            // A port in use makes Start throw; the listener is closed and the next port is tried.
            // If none is free, Port stays null and nothing listens.
            try { l.Start(); _listener = l; Port = p; break; }
            catch (Exception) { try { l.Close(); } catch { } }
        }
        // Runs in the background; Start returns without waiting for requests.
        if (_listener is not null) _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        var listener = _listener;
        while (listener is not null && listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch { break; }
            try { Handle(ctx); }
            catch (Exception) { TryRespond(ctx, 500, "{\"ok\":false}"); }
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;

        // Browser CORS preflight: answered with the CORS headers and no body, before any token
        // check.
        if (req.HttpMethod == "OPTIONS")
        {
            AddCors(ctx.Response);
            TryRespond(ctx, 204, null);
            return;
        }
        if (req.HttpMethod != "POST" || req.Url?.AbsolutePath != "/linkedin")
        {
            AddCors(ctx.Response);
            TryRespond(ctx, 404, "{\"ok\":false,\"error\":\"not_found\"}");
            return;
        }

        string body;
        // Decoded with the charset the request declares, so a UTF-8 body keeps its accented
        // characters.
        using (var reader = new StreamReader(req.InputStream, req.ContentEncoding))
            body = reader.ReadToEnd();

        string url = "", title = "", text = "", token = "";
        try
        {
            using var doc = JsonDocument.Parse(body);
            var r = doc.RootElement;
            url = Str(r, "url");
            title = Str(r, "title");
            text = Str(r, "text");
            // Fields that are missing or not strings become "", so a body without a token fails
            // the pairing check below.
            token = Str(r, "token");
        }
        catch
        {
            AddCors(ctx.Response);
            TryRespond(ctx, 400, "{\"ok\":false,\"error\":\"bad_json\"}");
            return;
        }

        // The token is checked before the text, so an unpaired caller learns nothing about the
        // payload rules.
        if (!ExtensionPairing.IsValid(token))
        {
            AddCors(ctx.Response);
            TryRespond(ctx, 403, "{\"ok\":false,\"error\":\"bad_token\"}");
            return;
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            AddCors(ctx.Response);
            TryRespond(ctx, 400, "{\"ok\":false,\"error\":\"empty_text\"}");
            return;
        }

        AddCors(ctx.Response);
        // The reply goes out before the callback, so a slow or throwing handler never holds up the
        // extension. An exception from Received falls to LoopAsync's catch, whose second respond
        // is swallowed because the response is already closed.
        TryRespond(ctx, 200, "{\"ok\":true}");

        Received?.Invoke(url, title, text);

        static string Str(JsonElement r, string k)
            => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
    }

    private static void AddCors(HttpListenerResponse resp)
    {
        // Any origin is allowed; access rests on the pairing token, not the origin.
        resp.Headers["Access-Control-Allow-Origin"] = "*";
        resp.Headers["Access-Control-Allow-Methods"] = "POST, OPTIONS";
        resp.Headers["Access-Control-Allow-Headers"] = "Content-Type";
        resp.Headers["Access-Control-Max-Age"] = "600";
    }

    /// Never throws: the client side is a browser extension that can close its
    /// socket mid-write (a latecomer token, a cancelled fetch), and that
    /// "connection closed" must not resurface on this background thread.
    private static void TryRespond(HttpListenerContext ctx, int status, string? json)
    {
        try
        {
            ctx.Response.StatusCode = status;
            if (json is not null)
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            // Close sends the response; with no body, as for 204, only the status goes out.
            ctx.Response.Close();
        }
        catch { /* benign: client already gone */ }
    }

    /// <summary>
    /// Each step is guarded so that Dispose can be called twice. Clearing _listener and Port lets
    /// Start be called again.
    /// </summary>
    public void Dispose() { try { _listener?.Stop(); } catch { } try { _listener?.Close(); } catch { } _listener = null; Port = null; }
}
