// Stand-in for the central PhoneCrmPc server: an in-memory minimal API serving the routes that the
// clients of src/PhoneCrmPc.Core/Sync (and the PC's transcription call) use, so the desktop
// program can be run and tested without the real server. It has no AI, no web search, no payment
// and no transcription engine: such routes answer from the request or from what it stores.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;

namespace PhoneCrmPc.Stubs.Server;

public static class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        // Only appsettings.json and the command line are read: no environment variable can set a
        // secret or make the account paid.
        builder.Configuration.Sources.Clear();
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: false);
        builder.Configuration.AddCommandLine(args);
        // Meeting recordings go through PUT /api/blobs; the default 30 MB cap is too small for them.
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 512L * 1024 * 1024);

        var secret = builder.Configuration["Secret"];
        var adminSecret = builder.Configuration["AdminSecret"];
        if (string.IsNullOrEmpty(secret))
            throw new InvalidOperationException("Setting 'Secret' is empty: set it in appsettings.json or pass --Secret=...");
        if (string.IsNullOrEmpty(adminSecret)) adminSecret = null;
        if (adminSecret == secret)
            throw new InvalidOperationException("'AdminSecret' must differ from 'Secret', or a client could make itself paid.");

        var app = builder.Build();
        var store = new Store();

        // Every request carries a bearer: the admin secret under /stub (when that route exists),
        // the client secret everywhere else.
        app.Use(async (ctx, next) =>
        {
            var expected = adminSecret != null && ctx.Request.Path.StartsWithSegments("/stub") ? adminSecret : secret;
            if (!HasBearer(ctx.Request, expected))
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                ctx.Response.Headers.WWWAuthenticate = "Bearer";
                return;
            }
            await next();
        });

        app.UseWebSockets();
        Routes.Map(app, store, adminSecret != null);
        app.Run();
    }

    private static bool HasBearer(HttpRequest req, string expected)
    {
        var header = req.Headers.Authorization.ToString();
        const string prefix = "Bearer ";
        if (!header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        var given = Encoding.UTF8.GetBytes(header[prefix.Length..].Trim());
        return CryptographicOperations.FixedTimeEquals(given, Encoding.UTF8.GetBytes(expected));
    }
}

/// <summary>Route table. Handlers hold <see cref="Store.Gate"/> while they touch the store.</summary>
internal static class Routes
{
    private const int SyncPageSize = 500;

    public static void Map(WebApplication app, Store s, bool withAdmin)
    {
        // Routes whose client reports 402 to the subscription state refuse while the account is unpaid.
        EndpointFilterDelegate paid(EndpointFilterDelegate next) => ctx =>
            s.IsPaid ? next(ctx) : ValueTask.FromResult<object?>(Expired());
        Func<EndpointFilterFactoryContext, EndpointFilterDelegate, EndpointFilterDelegate> requirePaid = (_, next) => paid(next);
        var feed = new Feed();

        // ---------------------------------------------------------------- call and news feed
        app.Map("/ws", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = StatusCodes.Status400BadRequest; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            await feed.Serve(ws, ctx.RequestAborted);
        });

        // ---------------------------------------------------------------- sync
        app.MapPost("/api/sync", async (HttpRequest req) =>
        {
            if (await Json.Read(req) is not { } body) return Bad("body must be a JSON object");
            var deviceId = Json.Str(body, "deviceId").Trim();
            if (deviceId.Length == 0) return Bad("deviceId is required");
            if (!Json.TryLong(body, "since", out var since) || since < 0) return Bad("since must be a number (as a string)");
            var incoming = new List<Change>();
            if (body.TryGetProperty("changes", out var arr) && arr.ValueKind != JsonValueKind.Null)
            {
                if (arr.ValueKind != JsonValueKind.Array) return Bad("changes must be an array");
                foreach (var c in arr.EnumerateArray())
                {
                    if (c.ValueKind != JsonValueKind.Object) return Bad("each change must be an object");
                    var entity = Json.Str(c, "entity");
                    var rowUuid = Json.Str(c, "rowUuid");
                    var op = Json.Str(c, "op");
                    if (entity.Length == 0 || rowUuid.Length == 0 || op.Length == 0)
                        return Bad("each change needs entity, rowUuid and op");
                    if (!Json.TryLong(c, "hlc", out var hlc)) return Bad("hlc must be a number (as a string)");
                    JsonElement? data = c.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object ? d.Clone() : null;
                    incoming.Add(new Change(0, deviceId, entity, rowUuid, op, hlc.ToString(), data));
                }
            }
            lock (s.Gate)
            {
                s.Devices.Add(deviceId);
                foreach (var c in incoming) s.Append(c);
                // A cursor ahead of the log means this in-memory server was restarted: start over.
                if (since > s.Log.Count) since = 0;
                var page = new List<Dictionary<string, object>>();
                long cursor = s.Log.Count;
                var more = false;
                for (var i = (int)since; i < s.Log.Count; i++)
                {
                    var c = s.Log[i];
                    if (c.DeviceId == deviceId) continue;   // own changes are skipped, the cursor still passes them
                    // Page full: the cursor stops just before this foreign change, past any own ones.
                    if (page.Count == SyncPageSize) { more = true; cursor = s.Log[i - 1].Seq; break; }
                    var item = new Dictionary<string, object>
                    {
                        ["entity"] = c.Entity, ["rowUuid"] = c.RowUuid, ["op"] = c.Op, ["hlc"] = c.Hlc,
                    };
                    if (c.Data is { } data) item["data"] = data;
                    page.Add(item);
                }
                return Results.Json(new { changes = page, cursor = cursor.ToString(), hasMore = more });
            }
        }).AddEndpointFilterFactory(requirePaid);

        // ---------------------------------------------------------------- blobs
        app.MapGet("/api/blobs", (string? prefix) =>
        {
            lock (s.Gate)
                return Results.Json(new { keys = s.Blobs.Keys.Where(k => k.StartsWith(prefix ?? "", StringComparison.Ordinal)).ToList() });
        });
        app.MapGet("/api/blobs/{key}", (HttpContext ctx) => BlobBytes(s, ctx, "application/octet-stream"));
        app.MapGet("/api/blobs/{key}/mp3", (HttpContext ctx) => BlobBytes(s, ctx, "audio/mpeg"));
        app.MapPut("/api/blobs/{key}", async (HttpContext ctx) =>
        {
            var key = RawSegment(ctx, 2);
            if (key.Length == 0) return Bad("empty key");
            using var ms = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(ms);
            lock (s.Gate) s.Blobs[key] = ms.ToArray();
            return Results.Json(new { key, size = ms.Length });
        }).AddEndpointFilterFactory(requirePaid);
        app.MapDelete("/api/blobs/{key}", (HttpContext ctx) =>
        {
            lock (s.Gate)
                return s.Blobs.Remove(RawSegment(ctx, 2)) ? Results.NoContent() : Results.NotFound();
        }).AddEndpointFilterFactory(requirePaid);
        // No speech-to-text engine here: the blob is checked, then the answer is 503.
        app.MapGet("/api/blobs/{key}/transcribe", (HttpContext ctx) =>
        {
            lock (s.Gate)
                if (!s.Blobs.ContainsKey(RawSegment(ctx, 2))) return Results.NotFound();
            return Results.Json(new { message = "no transcription engine on the stand-in server" }, statusCode: 503);
        });

        // ---------------------------------------------------------------- commands
        app.MapPost("/api/commands", async (HttpRequest req) =>
        {
            if (await Json.Read(req) is not { } body) return Bad("body must be a JSON object");
            if (Json.Str(body, "type").Length == 0) return Bad("type is required");
            lock (s.Gate)
            {
                s.Commands.Add((DateTimeOffset.UtcNow, body));
                return Results.Json(new { id = s.Commands.Count });
            }
        }).AddEndpointFilterFactory(requirePaid);

        // ---------------------------------------------------------------- account (never paid unless a test says so)
        app.MapGet("/api/accounts/status", () =>
        {
            lock (s.Gate)
            {
                var now = DateTimeOffset.UtcNow;
                return s.IsPaid
                    ? Results.Json(new { status = "active", plan = "standard", accessUntil = s.PaidUntil.ToString("o"), daysLeft = DaysLeft(s.PaidUntil, now) })
                    : Results.Json(new { status = "expired", plan = "standard", accessUntil = now.AddDays(-1).ToString("o"), daysLeft = 0 });
            }
        });
        app.MapGet("/api/accounts/usage", () =>
        {
            lock (s.Gate)
            {
                var month = DateTimeOffset.UtcNow.ToString("yyyy-MM");
                var meetingSeconds = s.Meetings.Values.Where(m => m.CreatedAt.ToString("yyyy-MM") == month).Sum(m => (long)m.DurationSec);
                return Results.Json(new
                {
                    tier = "essentiel",
                    plan = "standard",
                    meetingsAddon = false,
                    // Stand-in figures so the account page has limits to show; not a price list.
                    quotas = new { devices = 3, storageBytes = 5L * 1024 * 1024 * 1024, watchEntities = 50, enrichPerMonth = 100, meetingsMinutesPerMonth = 600 },
                    usage = new
                    {
                        devices = s.Devices.Count,
                        storageBytes = s.Blobs.Values.Sum(b => (long)b.Length),
                        watchEntities = s.WatchedEntities(),
                        enrichThisMonth = s.EnrichMonth == month ? s.EnrichCount : 0,
                        meetingsMinutesThisMonth = (int)Math.Ceiling(meetingSeconds / 60.0),
                    },
                    payments = Array.Empty<object>(),
                });
            }
        });
        app.MapPost("/api/billing/checkout", () =>
            Results.Json(new { message = "no payment page on the stand-in server" }, statusCode: 402));
        app.MapPost("/api/accounts/adopt", () =>
            Results.Json(new { message = "the stand-in server has no account to hand over" }, statusCode: 403));

        // ---------------------------------------------------------------- booking
        app.MapGet("/api/booking/config", () => { lock (s.Gate) return Results.Json(s.BookingConfigJson()); });
        app.MapPost("/api/booking/config", async (HttpRequest req) =>
        {
            if (await Json.Read(req) is not { } patch) return Bad("body must be a JSON object");
            foreach (var p in patch.EnumerateObject())
                if (Booking.CheckKey(p.Name, p.Value) is { } error) return Bad(error);
            lock (s.Gate)
            {
                foreach (var p in patch.EnumerateObject())
                {
                    // A key sent as null goes back to its default; a key left out keeps its value.
                    if (p.Value.ValueKind == JsonValueKind.Null) s.BookingConfig.Remove(p.Name);
                    else s.BookingConfig[p.Name] = p.Value.Clone();
                }
                return Results.Json(s.BookingConfigJson());
            }
        });
        // The public booking page is not served here, so no booking can ever be made on it.
        app.MapGet("/api/booking/list", () => Results.Json(new { bookings = Array.Empty<object>() }));
        app.MapPost("/api/booking/cancel", async (HttpRequest req) =>
        {
            if (await Json.Read(req) is not { } body || Json.Str(body, "id").Length == 0) return Bad("id is required");
            return Results.Json(new { message = "no such booking" }, statusCode: 404);
        });
        app.MapPost("/api/booking/invite", async (HttpRequest req) =>
        {
            if (await Json.Read(req) is not { } body) return Bad("body must be a JSON object");
            var name = Json.Str(body, "name").Trim();
            var contactId = Json.Str(body, "contactId").Trim();
            if (name.Length == 0 && contactId.Length == 0) return Bad("contactId or name is required");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            var invite = new Invite(token, contactId, name, Json.Str(body, "phone").Trim(), Json.Str(body, "email").Trim(),
                $"{req.Scheme}://{req.Host}/book/{token}", DateTimeOffset.UtcNow);
            lock (s.Gate) s.Invites.Add(invite);
            // enabled=false: this server sends no SMS, so the client must not say it did.
            return Results.Json(new { token, url = invite.Url, enabled = false });
        });
        app.MapGet("/api/booking/invites", () =>
        {
            lock (s.Gate)
                return Results.Json(new
                {
                    invites = s.Invites.Select(i => new
                    {
                        token = i.Token, contactId = i.ContactId, name = i.Name, phone = i.Phone, email = i.Email,
                        url = i.Url, createdAt = i.CreatedAt.ToString("o"), openedAt = (string?)null, bookedAt = (string?)null,
                    }).ToList(),
                });
        });

        // ---------------------------------------------------------------- CalDAV link
        app.MapGet("/api/integrations/caldav/status", () =>
        {
            lock (s.Gate)
            {
                var c = s.Calendar;
                return Results.Json(new
                {
                    linked = c != null, url = c?.Url, username = c?.Username, status = c?.Status ?? "unlinked",
                    lastError = c?.LastError, lastSyncAt = (string?)null,
                });
            }
        });
        app.MapPost("/api/integrations/caldav/connect", async (HttpRequest req) =>
        {
            if (await Json.Read(req) is not { } body) return Bad("body must be a JSON object");
            var url = Json.Str(body, "url").Trim();
            if (url.Length == 0) return Bad("the calendar URL is empty");
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || (u.Scheme != "http" && u.Scheme != "https"))
                return Bad("the calendar URL must be an http(s) address");
            // The password is neither stored nor sent anywhere: this server cannot reach a calendar.
            lock (s.Gate) s.Calendar = new Caldav(url, Json.Str(body, "username").Trim()) { Status = "linked" };
            return Results.Json(new { linked = true });
        });
        app.MapPost("/api/integrations/caldav/disconnect", () =>
        {
            lock (s.Gate) s.Calendar = null;
            return Results.Json(new { linked = false });
        });
        app.MapPost("/api/integrations/caldav/sync", () =>
        {
            lock (s.Gate)
            {
                if (s.Calendar is not { } c) return Bad("no calendar is linked");
                c.Status = "error";
                c.LastError = "the stand-in server cannot reach a CalDAV calendar";
                return Results.Json(new { status = c.Status });
            }
        });

        // ---------------------------------------------------------------- enrichment and lookups
        app.MapPost("/api/enrich", async (HttpRequest req) =>
        {
            if (await Json.Read(req) is not { } body) return Bad("body must be a JSON object");
            lock (s.Gate) s.CountEnrich();
            return Results.Json(EnrichResult(body));
        }).AddEndpointFilterFactory(requirePaid);
        app.MapPost("/api/enrich/stream", async (HttpRequest req) =>
        {
            if (await Json.Read(req) is not { } body) return Bad("body must be a JSON object");
            lock (s.Gate) s.CountEnrich();
            var evt = JsonSerializer.Serialize(new { type = "result", result = EnrichResult(body) });
            return Results.Text("data: " + evt + "\n\n", "text/event-stream");
        }).AddEndpointFilterFactory(requirePaid);
        app.MapPost("/api/enrich/photos", async (HttpRequest req) =>
            await Json.Read(req) is null ? Bad("body must be a JSON object") : Results.Json(new { images = Array.Empty<object>() }))
            .AddEndpointFilterFactory(requirePaid);
        app.MapPost("/api/enrich/coordonnees", async (HttpRequest req) =>
        {
            if (await Json.Read(req) is not { } body) return Bad("body must be a JSON object");
            lock (s.Gate)
            {
                var (telephones, emails, profils) = s.Coordinates(Json.Str(body, "name"), Json.Str(body, "company"));
                return Results.Json(new { resultat = new { telephones, emails, profils }, sources = Array.Empty<object>() });
            }
        });
        app.MapPost("/api/enrich/inverse", async (HttpRequest req) =>
        {
            if (await Json.Read(req) is not { } body) return Bad("body must be a JSON object");
            var number = Json.Str(body, "number").Trim();
            if (Phone.Digits(number).Length == 0) return Bad("number is required");
            lock (s.Gate)
            {
                if (s.FindContactByNumber(number) is not { } contact)
                    return Results.Json(new { resultat = new { type = "inconnu", confiance = 0 }, sources = Array.Empty<object>() });
                var resultat = new Dictionary<string, object>
                {
                    ["titulaire"] = new { valeur = contact.Name, source = "crm" },
                    ["confiance"] = 1,
                };
                if (contact.Company.Length > 0) resultat["activite"] = new { valeur = contact.Company, source = "crm" };
                return Results.Json(new { resultat, sources = Array.Empty<object>() });
            }
        });

        // ---------------------------------------------------------------- spam reputation
        app.MapPost("/api/spam/sync", async (HttpRequest req) =>
        {
            if (await Json.Read(req) is not { } body || Json.Strings(body, "hashes") is not { } hashes) return Bad("hashes must be an array of strings");
            lock (s.Gate)
                foreach (var h in hashes.Distinct())
                    s.SpamReports[h] = s.SpamReports.GetValueOrDefault(h) + 1;
            return Results.Json(new { received = hashes.Distinct().Count() });
        }).AddEndpointFilterFactory(requirePaid);
        app.MapPost("/api/spam/lookup", async (HttpRequest req) =>
        {
            if (await Json.Read(req) is not { } body || Json.Strings(body, "hashes") is not { } hashes) return Bad("hashes must be an array of strings");
            lock (s.Gate)
            {
                var counts = new Dictionary<string, int>();
                foreach (var h in hashes)
                    if (s.SpamReports.TryGetValue(h, out var n)) counts[h] = n;
                return Results.Json(new { counts });
            }
        }).AddEndpointFilterFactory(requirePaid);

        // ---------------------------------------------------------------- meetings
        app.MapGet("/api/meetings/access", () => { lock (s.Gate) return Results.Json(s.MeetingAccess()); });
        app.MapPost("/api/meetings/activate", () => { lock (s.Gate) return Results.Json(s.MeetingAccess()); });
        app.MapGet("/api/meetings", () =>
        {
            lock (s.Gate) return Results.Json(s.Meetings.Values.OrderByDescending(m => m.CreatedAt).Select(m => m.ToJson()).ToList());
        });
        app.MapPost("/api/meetings", async (HttpRequest req) =>
        {
            if (await Json.Read(req) is not { } body) return Bad("body must be a JSON object");
            var blobKey = Json.Str(body, "blobKey");
            var participants = new List<Participant>();
            if (body.TryGetProperty("participants", out var ps) && ps.ValueKind == JsonValueKind.Array)
                foreach (var p in ps.EnumerateArray().Where(p => p.ValueKind == JsonValueKind.Object))
                    participants.Add(new Participant(Json.Str(p, "nom"), Json.Str(p, "contactUuid")));
            lock (s.Gate)
            {
                if (!s.Blobs.ContainsKey(blobKey)) return Bad("blobKey does not name an uploaded blob");
                var m = new MeetingRow
                {
                    Id = Guid.NewGuid().ToString("N"),
                    BlobKey = blobKey,
                    DeviceId = Json.Str(body, "deviceId"),
                    StartedAt = Json.Str(body, "startedAt"),
                    DurationSec = Json.TryLong(body, "durationSec", out var dur) ? (int)dur : 0,
                    Title = Json.Str(body, "title"),
                    CompanyName = Json.Str(body, "companyName"),
                    Participants = participants,
                    CreatedAt = DateTimeOffset.UtcNow,
                };
                m.NoEngine();
                s.Meetings[m.Id] = m;
                return Results.Json(m.ToJson());
            }
        }).AddEndpointFilterFactory(requirePaid);
        app.MapGet("/api/meetings/voices", () =>
        {
            lock (s.Gate)
                return Results.Json(s.Voices.Values.Select(v => new
                {
                    id = v.Id, label = v.Label, contactUuid = v.ContactUuid, deviceId = v.DeviceId,
                    samples = v.Samples, updatedAt = v.UpdatedAt.ToString("o"),
                }).ToList());
        });
        app.MapDelete("/api/meetings/voices/{vid}", (string vid) =>
        {
            lock (s.Gate) return s.Voices.Remove(vid) ? Results.NoContent() : Results.NotFound();
        });
        app.MapGet("/api/meetings/{id}", (string id) =>
        {
            lock (s.Gate) return s.Meetings.TryGetValue(id, out var m) ? Results.Json(m.ToJson()) : Results.NotFound();
        });
        app.MapDelete("/api/meetings/{id}", (string id) =>
        {
            lock (s.Gate) return s.Meetings.Remove(id) ? Results.NoContent() : Results.NotFound();
        });
        app.MapPost("/api/meetings/{id}/company", async (string id, HttpRequest req) =>
        {
            if (await Json.Read(req) is not { } body) return Bad("body must be a JSON object");
            lock (s.Gate)
            {
                if (!s.Meetings.TryGetValue(id, out var m)) return Results.NotFound();
                m.CompanyName = Json.Str(body, "companyName").Trim();
                return Results.Json(m.ToJson());
            }
        });
        app.MapPost("/api/meetings/{id}/speakers", async (string id, HttpRequest req) =>
        {
            if (await Json.Read(req) is not { } body) return Bad("body must be a JSON object");
            var cle = Json.Str(body, "cle").Trim();
            var nom = Json.Str(body, "nom").Trim();
            if (cle.Length == 0 || nom.Length == 0) return Bad("cle and nom are required");
            lock (s.Gate)
            {
                if (!s.Meetings.TryGetValue(id, out var m)) return Results.NotFound();
                s.NameSpeaker(m, cle, nom, Json.Str(body, "contactUuid").Trim());
                return Results.Json(m.ToJson());
            }
        });
        app.MapPost("/api/meetings/{id}/retry", (string id) =>
        {
            lock (s.Gate)
            {
                if (!s.Meetings.TryGetValue(id, out var m)) return Results.NotFound();
                m.NoEngine();
                return Results.Json(m.ToJson());
            }
        }).AddEndpointFilterFactory(requirePaid);
        // The only audio held is the whole recording, so that is the sample of any speaker.
        app.MapGet("/api/meetings/{id}/voices/{cle}/sample", (string id, string cle) =>
        {
            lock (s.Gate)
                return s.Meetings.TryGetValue(id, out var m) && s.Blobs.TryGetValue(m.BlobKey, out var bytes)
                    ? Results.Bytes(bytes, "application/octet-stream")
                    : Results.NotFound();
        });

        // ---------------------------------------------------------------- messages, veille, LinkedIn
        app.MapGet("/api/messages/thread", (string? number, int? limit) =>
        {
            if (Phone.Digits(number ?? "").Length == 0) return Bad("number is required");
            var take = Math.Clamp(limit ?? 50, 1, 1000);
            lock (s.Gate)
            {
                var thread = s.Sms.Where(m => Phone.Same(m.Number, number!)).OrderBy(m => m.At).ToList();
                return Results.Json(new
                {
                    messages = thread.Skip(Math.Max(0, thread.Count - take))
                        .Select(m => new { number = m.Number, body = m.Body, incoming = m.Incoming, at = m.At }).ToList(),
                });
            }
        });
        app.MapGet("/api/veille/feed", () =>
        {
            lock (s.Gate)
                return Results.Json(new
                {
                    items = s.News.OrderByDescending(n => n.Date, StringComparer.Ordinal).ThenByDescending(n => n.Id)
                        .Select(n => new { id = n.Id, entityKind = n.EntityKind, entity = n.Entity, title = n.Title, url = n.Url, source = n.Source, date = n.Date })
                        .ToList(),
                });
        });
        // No web search here: it counts what would be watched and adds nothing.
        app.MapPost("/api/veille/run", () => { lock (s.Gate) return Results.Json(new { watched = s.WatchedEntities(), added = 0 }); });
        app.MapDelete("/api/veille/items/{id:int}", (int id) =>
        {
            lock (s.Gate) return s.News.RemoveAll(n => n.Id == id) > 0 ? Results.NoContent() : Results.NotFound();
        });
        app.MapPost("/api/linkedin/parse", async (HttpRequest req) =>
        {
            if (await Json.Read(req) is not { } body) return Bad("body must be a JSON object");
            var text = Json.Str(body, "text");
            if (text.Trim().Length == 0) return Bad("text is empty");
            return Results.Json(LinkedIn.Parse(text, Json.Str(body, "hint")));
        }).AddEndpointFilterFactory(requirePaid);

        // ---------------------------------------------------------------- test-only admin routes
        if (!withAdmin) return;
        app.MapPost("/stub/account", async (HttpRequest req) =>
        {
            if (await Json.Read(req) is not { } body || !body.TryGetProperty("paid", out var p)
                || p.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return Bad("body must be {\"paid\": true|false}");
            lock (s.Gate)
            {
                s.IsPaid = p.ValueKind == JsonValueKind.True;
                s.PaidUntil = s.IsPaid ? DateTimeOffset.UtcNow.AddDays(365) : default;
                return Results.Json(new { paid = s.IsPaid });
            }
        });
        app.MapPost("/stub/news", async (HttpRequest req) =>
        {
            if (await Json.Read(req) is not { } body || !body.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
                return Bad("body must be {\"items\": [...]}");
            var added = new List<NewsItem>();
            foreach (var i in items.EnumerateArray())
            {
                var kind = Json.Str(i, "entityKind");
                if (kind is not ("company" or "person")) return Bad("entityKind must be company or person");
                if (Json.Str(i, "entity").Trim().Length == 0 || Json.Str(i, "title").Trim().Length == 0) return Bad("entity and title are required");
                added.Add(new NewsItem(0, kind, Json.Str(i, "entity").Trim(), Json.Str(i, "title").Trim(),
                    Json.Str(i, "url"), Json.Str(i, "source"), Json.Str(i, "date")));
            }
            List<int> ids;
            lock (s.Gate)
                ids = added.Select(n => { var item = n with { Id = s.NextNewsId++ }; s.News.Add(item); return item.Id; }).ToList();
            if (added.Count > 0)
                await feed.Send(new { type = "news", count = added.Count, items = added.Select(n => new { entity = n.Entity }).ToList() });
            return Results.Json(new { ids });
        });
        // The phone that reports its calls is not here: a test tells the feed of one.
        app.MapPost("/stub/call", async (HttpRequest req) =>
        {
            if (await Json.Read(req) is not { } body) return Bad("body must be a JSON object");
            var number = Json.Str(body, "number").Trim();
            var state = Json.Str(body, "state");
            if (Phone.Digits(number).Length == 0) return Bad("number is required");
            if (state is not ("ringing" or "active" or "ended")) return Bad("state must be ringing, active or ended");
            var direction = Json.Str(body, "direction") is { Length: > 0 } d ? d : "incoming";
            var sockets = await feed.Send(new { type = "call", state, number, direction, name = Json.Str(body, "name") });
            return Results.Json(new { sockets });
        });
        app.MapPost("/stub/sms", async (HttpRequest req) =>
        {
            if (await Json.Read(req) is not { } body || !body.TryGetProperty("messages", out var msgs) || msgs.ValueKind != JsonValueKind.Array)
                return Bad("body must be {\"messages\": [...]}");
            var added = new List<Sms>();
            foreach (var m in msgs.EnumerateArray())
            {
                if (Phone.Digits(Json.Str(m, "number")).Length == 0 || !Json.TryLong(m, "at", out var at))
                    return Bad("each message needs number and at (unix ms)");
                added.Add(new Sms(Json.Str(m, "number"), Json.Str(m, "body"),
                    m.TryGetProperty("incoming", out var inc) && inc.ValueKind == JsonValueKind.True, at));
            }
            lock (s.Gate) s.Sms.AddRange(added);
            return Results.Json(new { added = added.Count });
        });
    }

    /// <summary>Plain answer to an enrichment: the role the request gave, at low confidence, and nothing else.</summary>
    private static object EnrichResult(JsonElement body)
    {
        var suggestions = new Dictionary<string, object>();
        var role = Json.Str(body, "role").Trim();
        if (role.Length > 0) suggestions["role_contact"] = new { valeur = role, confiance = 0.1, source = "" };
        return new { model = "", tookMs = 0, sources = Array.Empty<object>(), suggestions, images = Array.Empty<object>() };
    }

    private static IResult BlobBytes(Store s, HttpContext ctx, string contentType)
    {
        lock (s.Gate)
            return s.Blobs.TryGetValue(RawSegment(ctx, 2), out var bytes) ? Results.Bytes(bytes, contentType) : Results.NotFound();
    }

    /// <summary>A path segment taken from the raw request target, so an escaped "/" (%2F) or "%"
    /// in a blob key is decoded exactly once.</summary>
    private static string RawSegment(HttpContext ctx, int index)
    {
        var raw = ctx.Features.Get<IHttpRequestFeature>()?.RawTarget ?? ctx.Request.Path.Value ?? "";
        var q = raw.IndexOf('?');
        if (q >= 0) raw = raw[..q];
        var parts = raw.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return index < parts.Length ? Uri.UnescapeDataString(parts[index]) : "";
    }

    private static int DaysLeft(DateTimeOffset until, DateTimeOffset now)
        => Math.Max(0, (int)Math.Ceiling((until - now).TotalDays));

    private static IResult Bad(string message) => Results.Json(new { message }, statusCode: 400);

    private static IResult Expired() => Results.Json(new { code = "SUBSCRIPTION_EXPIRED" }, statusCode: 402);
}
