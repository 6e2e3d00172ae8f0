using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace PhoneCrmPc.Core.Sync;

/// <summary>
/// État du lien CalDAV entre le module de prise de RDV et un agenda (Outlook notamment).
/// </summary>
/// <param name="Url">URL de base CalDAV.</param>
/// <param name="Status">État du lien, tel que renvoyé par le serveur.</param>
/// <param name="LastError">Dernier message d’erreur, le cas échéant.</param>
/// <param name="LastSyncAt">Horodatage du dernier sync, ou null.</param>
public sealed record CaldavStatus(
    bool Linked,
    string? Url,
    string? Username,
    string? Status,
    string? LastError,
    string? LastSyncAt);

/// <summary>
/// Gestion de la liaison CalDAV depuis le PC. L’identifiant et le mot de passe partent par le relais,
/// dans le corps de la requête : le PC ne les met jamais dans un URL.
/// </summary>
public sealed class CaldavClient : ApiClientBase
{
    public CaldavClient(string baseUrl, string secret, HttpClient? http = null)
        : base(baseUrl, secret, http, TimeSpan.FromSeconds(30)) { }

    public async Task<CaldavStatus> StatusAsync(CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Get, "/api/integrations/caldav/status");
        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        return Parse(doc.RootElement);
    }

    /// <summary>Relie un agenda CalDAV. Lève <see cref="HttpRequestException"/> si l’agenda refuse.</summary>
    public async Task ConnectAsync(
        string url, string username, string password, CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Post, "/api/integrations/caldav/connect");
        // The credentials go in the JSON body, never in the query string.
        req.Content = new StringContent(
            JsonSerializer.Serialize(new { url, username, password }),
            Encoding.UTF8, "application/json");
        using var resp = await Http.SendAsync(req, ct);
        // The server's own message is surfaced in the exception rather than a bare status code, so
        // the user sees why the calendar refused.
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException(ExtractMessage(await resp.Content.ReadAsStringAsync(ct)));
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Post, "/api/integrations/caldav/disconnect");
        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>Déclenche un sync immédiat. Le résultat se relit ensuite via <see cref="StatusAsync"/>.</summary>
    public async Task SyncNowAsync(CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Post, "/api/integrations/caldav/sync");
        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    private static CaldavStatus Parse(JsonElement e) => new(
        Linked: e.TryGetProperty("linked", out var l) && l.GetBoolean(),
        Url: Str(e, "url"),
        Username: Str(e, "username"),
        Status: Str(e, "status"),
        LastError: Str(e, "lastError"),
        LastSyncAt: Str(e, "lastSyncAt"));

    /// <summary>{"message":"…"} → le message, en l’absence de quoi le début du corps.</summary>
    private static string ExtractMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                return m.GetString() ?? "";
        }
        catch { /* pas du JSON : texte brut ci-dessous */ }
        // Non-JSON bodies, such as an HTML error page, are cut to 200 characters so the message
        // stays displayable.
        return body.Length <= 200 ? body : body[..200];
    }
}
