using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace PhoneCrmPc.Core.Sync;

/// <summary>
/// Gestion du module de prise de RDV, côté PC.
/// <para>
/// La configuration, les RDV et l’envoi d’une invitation partent IMMANQUABLEMENT par le relais : ce
/// sont les routes <c>/api/booking/*</c>.
/// </para>
/// </summary>
public sealed class BookingClient : ApiClientBase
{
    /// <summary>
    /// Every booking call goes through the relay with a 30-second timeout; the route is appended to
    /// the base URL given here.
    /// </summary>
    public BookingClient(string baseUrl, string secret, HttpClient? http = null)
        : base(baseUrl, secret, http, TimeSpan.FromSeconds(30)) { }

    // ------------------------------------------------------------------ config

    public async Task<BookingConfig> GetConfigAsync(CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Get, "/api/booking/config");
        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        return ParseConfig(await resp.Content.ReadAsStringAsync(ct));
    }

    /// <summary>
    /// Envoie une mise à jour PARTIELLE de la configuration. Ne renvoie au serveur que les clés du
    /// <paramref name="patch"/> : un champ laissé de côté n’est pas effacé.
    /// </summary>
    public async Task<BookingConfig> SetConfigAsync(
        IReadOnlyDictionary<string, object?> patch, CancellationToken ct = default)
    {
        // Only the keys present in the patch are serialised, so a key left out keeps its server
        // value; sending a key with a null value is a different request from omitting it.
        using var req = JsonPost("/api/booking/config", patch);
        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        return ParseConfig(await resp.Content.ReadAsStringAsync(ct));
    }

    // ------------------------------------------------------------------ rendez-vous

    public async Task<IReadOnlyList<Booking>> ListAsync(CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Get, "/api/booking/list");
        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        return ParseBookings(await resp.Content.ReadAsStringAsync(ct));
    }

    /// <summary>Annule un RDV.</summary>
    public async Task CancelAsync(string id, CancellationToken ct = default)
    {
        using var req = JsonPost("/api/booking/cancel", new { id });
        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    // ------------------------------------------------------------------ invitations

    /// <summary>
    /// Génère une invitation nominative pour un contact précis et renvoie son lien. Le serveur en
    /// profite pour envoyer le SMS d’invitation au client. Le téléphone ou l’e-mail du contact
    /// servent de filet, s’il n’y en a pas déjà un.
    /// </summary>
    public async Task<(string? Url, bool SmsSent)> CreateInviteAsync(
        string contactId, string name, string? phone = "", string? email = "",
        CancellationToken ct = default)
    {
        // Phone and e-mail are only added when they hold non-blank text, so blank or null values
        // never reach the server as empty strings that could overwrite a stored one.
        var corps = new Dictionary<string, object?> { ["contactId"] = contactId, ["name"] = name };
        if (!string.IsNullOrWhiteSpace(phone)) corps["phone"] = phone.Trim();
        if (!string.IsNullOrWhiteSpace(email)) corps["email"] = email.Trim();

        using var req = JsonPost("/api/booking/invite", corps);
        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var e = doc.RootElement;
        // The SMS counts as sent unless the reply carries "enabled" set to literal false; a
        // missing field, or any other value such as a string, counts as sent.
        var envoye = !e.TryGetProperty("enabled", out var env) || env.ValueKind != JsonValueKind.False;
        // The URL is null when the reply has no "url" field, so callers must handle an invite with
        // no link.
        return (Str(e, "url"), envoye);
    }

    /// <summary>
    /// Liste les invitations en cours : lien, date d’envoi, consultation et, le cas échéant, la
    /// date du RDV pris.
    /// </summary>
    public async Task<IReadOnlyList<BookingInvite>> InvitesAsync(CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Get, "/api/booking/invites");
        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        return ParseInvites(await resp.Content.ReadAsStringAsync(ct));
    }

    // ------------------------------------------------------------------ parsing

    public static BookingConfig ParseConfig(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var e = doc.RootElement;

        var semaine = new Dictionary<string, List<string[]>>();
        // A missing or non-object "week" yields an empty map, which reads the same as every day
        // having no windows.
        if (e.TryGetProperty("week", out var week) && week.ValueKind == JsonValueKind.Object)
        {
            foreach (var jour in week.EnumerateObject())
            {
                // Days whose value is not an array are dropped entirely rather than kept as closed
                // days.
                if (jour.Value.ValueKind != JsonValueKind.Array) continue;
                var fenetres = new List<string[]>();
                foreach (var f in jour.Value.EnumerateArray())
                {
                    if (f.ValueKind != JsonValueKind.Array) continue;
                    var paire = f.EnumerateArray()
                        .Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString() ?? "")
                        .ToArray();
                    // Only pairs of exactly two strings survive; ["10:00"] or
                    // ["10:00","11:00","12:00"] are silently skipped, and non-string items are
                    // filtered out before counting.
                    if (paire.Length == 2) fenetres.Add(paire);
                }
                semaine[jour.Name] = fenetres;
            }
        }

        return new BookingConfig(
            Enabled: e.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.True,
            Title: Str(e, "title"),
            SlotMinutes: Int(e, "slotMinutes", 30),
            LeadHours: Int(e, "leadHours", 24),
            HorizonDays: Int(e, "horizonDays", 14),
            Tz: Str(e, "tz"),
            Week: semaine,
            Url: Str(e, "url"));
    }

    public static IReadOnlyList<Booking> ParseBookings(string json)
    {
        var liste = new List<Booking>();
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("bookings", out var tab) || tab.ValueKind != JsonValueKind.Array)
            return liste;

        foreach (var e in tab.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object) continue;
            // A booking without a parseable start is dropped, since it could not be placed on a
            // calendar.
            if (!DateTime.TryParse(Str(e, "startAt"), out var debut)) continue;
            // An unparseable or missing end is not dropped: it stays DateTime.MinValue, and
            // converting that to local time still yields a value, not an error.
            DateTime.TryParse(Str(e, "endAt"), out var fin);
            liste.Add(new Booking(
                Id: Str(e, "id"),
                Name: Str(e, "name"),
                Phone: Str(e, "phone"),
                Email: Str(e, "email"),
                Note: Str(e, "note"),
                StartAt: debut.ToLocalTime(),
                EndAt: fin.ToLocalTime(),
                Status: Str(e, "status")));
        }
        return liste;
    }

    public static IReadOnlyList<BookingInvite> ParseInvites(string json)
    {
        var liste = new List<BookingInvite>();
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("invites", out var tab) || tab.ValueKind != JsonValueKind.Array)
            return liste;

        foreach (var e in tab.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object) continue;
            // Invites without a parseable creation date are dropped; opened and booked dates are
            // optional and become null when absent or unparseable.
            if (!DateTime.TryParse(Str(e, "createdAt"), out var creee)) continue;
            liste.Add(new BookingInvite(
                Token: Str(e, "token"),
                ContactId: Str(e, "contactId"),
                Name: Str(e, "name"),
                Phone: Str(e, "phone"),
                Url: Str(e, "url"),
                CreatedAt: creee.ToLocalTime(),
                OpenedAt: DateTime.TryParse(Str(e, "openedAt"), out var ouverte) ? ouverte.ToLocalTime() : null,
                BookedAt: DateTime.TryParse(Str(e, "bookedAt"), out var pris) ? pris.ToLocalTime() : null));
        }
        return liste;
    }

    /// <summary>Nombre entier, avec une valeur de repli si le champ manque ou n’est pas un nombre.</summary>
    private static int Int(JsonElement e, string prop, int defaut)
        => e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : defaut;
}
