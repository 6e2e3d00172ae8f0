/*
 * Wraps the meetings HTTP API. Each public method builds a request through the inherited Request
 * helper, sends it on the shared Http client and turns the reply into model objects through the
 * static parsers at the end of the class. Access, activation and the voice library catch every
 * exception and return a fallback (MeetingAccess.Unknown, null or false). The meeting methods
 * return null, false or an empty list on a non-success status, but let network and JSON errors
 * propagate. UploadAsync stores the audio blob before creating the meeting that refers to it by
 * key.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace PhoneCrmPc.Core.Sync;

/// <summary>Client des réunions transcrites et de la bibliothèque de voix.</summary>
public sealed class MeetingsClient : ApiClientBase
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    // L'envoi (upload du fichier audio + création) attend plusieurs minutes : délai client large.
    public MeetingsClient(string baseUrl, string secret, HttpClient? http = null)
        : base(baseUrl, secret, http, TimeSpan.FromMinutes(12)) { }

    /// <summary>
    /// Reads the current access state. A non-success status, an unparseable body or any exception,
    /// cancellation included, all collapse to MeetingAccess.Unknown, so callers cannot tell a
    /// network failure from a non-success answer.
    /// </summary>
    public async Task<MeetingAccess> AccessAsync(CancellationToken ct = default)
    {
        try
        {
            using var req = Request(HttpMethod.Get, "/api/meetings/access");
            using var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return MeetingAccess.Unknown;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            return ParseAccess(doc.RootElement);
        }
        catch { return MeetingAccess.Unknown; }
    }

    /// <summary>Active l'accès aux réunions et renvoie l'état d'accès obtenu.</summary>
    public async Task<MeetingAccess> ActivateAsync(CancellationToken ct = default)
    {
        // Uses the same error handling as AccessAsync: the POST's reply is parsed with
        // ParseAccess, and any failure, including cancellation, yields MeetingAccess.Unknown
        // instead of an exception.
        try
        {
            using var req = Request(HttpMethod.Post, "/api/meetings/activate");
            using var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return MeetingAccess.Unknown;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            return ParseAccess(doc.RootElement);
        }
        catch { return MeetingAccess.Unknown; }
    }

    /// <summary>
    /// A non-success status returns an empty list, so an empty result does not prove there are no
    /// meetings. A success body whose root is not a JSON array makes EnumerateArray throw, and that
    /// exception reaches the caller, like network errors do.
    /// </summary>
    public async Task<List<Meeting>> ListAsync(CancellationToken ct = default)
    {
        var list = new List<Meeting>();
        using var req = Request(HttpMethod.Get, "/api/meetings");
        using var resp = await Http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode) return list;
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        foreach (var e in doc.RootElement.EnumerateArray()) list.Add(ParseMeeting(e));
        return list;
    }

    /// <summary>
    /// null means the server answered with a non-success status; transport and parse errors are
    /// thrown instead.
    /// </summary>
    public async Task<Meeting?> DetailAsync(string id, CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Get, $"/api/meetings/{id}");
        using var resp = await Http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        return ParseMeeting(doc.RootElement);
    }

    /// <summary>
    /// Returns true only for a success status; exceptions from the send are not caught here.
    /// </summary>
    public async Task<bool> DeleteAsync(string id, CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Delete, $"/api/meetings/{id}");
        using var resp = await Http.SendAsync(req, ct);
        return resp.IsSuccessStatusCode;
    }

    // =================== Bibliothèque de voix ===================

    /// <summary>Bibliothèque de voix. null en cas d'échec.</summary>
    public async Task<List<EnrolledVoice>?> ListVoicesAsync(CancellationToken ct = default)
    {
        // Unlike DeleteAsync and the meeting methods, every failure here becomes null, including
        // malformed JSON seen by ParseVoices and cancellation. This keeps a failure distinct from
        // an empty but valid library.
        try
        {
            using var req = Request(HttpMethod.Get, "/api/meetings/voices");
            using var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return null;
            return ParseVoices(await resp.Content.ReadAsStringAsync(ct));
        }
        catch { return null; }
    }

    /// <summary>Retire une voix enregistrée (elle ne sera plus reconnue).</summary>
    public async Task<bool> ForgetVoiceAsync(string vid, CancellationToken ct = default)
    {
        try
        {
            // The voice id is escaped with Uri.EscapeDataString so characters such as a slash or a
            // space stay inside one path segment; any exception returns false.
            using var req = Request(HttpMethod.Delete, $"/api/meetings/voices/{Uri.EscapeDataString(vid)}");
            using var resp = await Http.SendAsync(req, ct);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Public and static, so a JSON string can be parsed without a client. Throws on invalid JSON,
    /// returns an empty list when the root is not an array, and skips array entries that are not
    /// objects.
    /// </summary>
    public static List<EnrolledVoice> ParseVoices(string json)
    {
        var list = new List<EnrolledVoice>();
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object) continue;
            // updatedAt becomes null when it is missing or unparseable. A parsed value goes
            // through ToLocalTime, which treats an unspecified kind as UTC and leaves a value
            // already parsed as local unchanged.
            list.Add(new EnrolledVoice(
                Str(e, "id"), Str(e, "label"), Str(e, "contactUuid"), Str(e, "deviceId"),
                Int(e, "samples"),
                DateTime.TryParse(Str(e, "updatedAt"), out var u) ? u.ToLocalTime() : null));
        }
        return list;
    }

    /// <summary>Rattache une société à une réunion.</summary>
    public async Task<Meeting?> SetCompanyAsync(string id, string companyName, CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Post, $"/api/meetings/{id}/company");
        // The body is a single companyName property. The reply is parsed as the updated meeting,
        // so the caller can replace its copy with the returned object.
        req.Content = new StringContent(JsonSerializer.Serialize(new { companyName }), Encoding.UTF8, "application/json");
        using var resp = await Http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        return ParseMeeting(doc.RootElement);
    }

    public async Task<bool> RetryAsync(string id, CancellationToken ct = default)
    {
        // Only reports whether the POST succeeded. The meeting itself is not returned, so its
        // updated state is read through DetailAsync or ListAsync.
        using var req = Request(HttpMethod.Post, $"/api/meetings/{id}/retry");
        using var resp = await Http.SendAsync(req, ct);
        return resp.IsSuccessStatusCode;
    }

    // =================== Nommage d'un orateur ===================

    /// <summary>Extrait d'audio d'un orateur pour que l'utilisateur puisse l'écouter (null si indisponible).</summary>
    public async Task<byte[]?> VoiceSampleAsync(string id, string cle, CancellationToken ct = default)
    {
        // The speaker key is escaped into its own path segment. The reply is returned as raw bytes
        // without checking its content type, and a non-success status gives null.
        using var req = Request(HttpMethod.Get, $"/api/meetings/{id}/voices/{Uri.EscapeDataString(cle)}/sample");
        using var resp = await Http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>Nomme un orateur (nom seul, ou avec la fiche CRM).</summary>
    public async Task<Meeting?> NameSpeakerAsync(string id, string cle, string nom, string contactUuid = "", CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Post, $"/api/meetings/{id}/speakers");
        // Sends cle, nom and contactUuid as JSON. With the default contactUuid an empty string is
        // sent, which is the name-only case.
        req.Content = new StringContent(JsonSerializer.Serialize(new { cle, nom, contactUuid }), Encoding.UTF8, "application/json");
        using var resp = await Http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        return ParseMeeting(doc.RootElement);
    }

    /// <summary>Envoie une réunion pour analyse : dépose le fichier audio (PUT /api/blobs/{key}) puis la crée.</summary>
    public async Task<Meeting?> UploadAsync(string audioPath, int durationSec, string title, string companyName,
        IEnumerable<MeetingParticipant> participants, string deviceId, CancellationToken ct = default)
    {
        // The whole audio file is loaded into memory, because the same array is both the PUT body
        // and the source of blobSize.
        var bytes = await File.ReadAllBytesAsync(audioPath, ct);
        // The extension without its dot ends the blob key. For example, C:\rec\a.wav gives wav,
        // while C:\rec\a has no extension and falls back to m4a.
        var ext = Path.GetExtension(audioPath).TrimStart('.');
        if (ext.Length == 0) ext = "m4a";
        // An upload at Unix time T milliseconds with extension wav gets the key meeting_T.wav,
        // escaped again for the URL.
        var key = $"meeting_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.{ext}";

        // The blob is stored first because the creation request below only refers to it by key. If
        // the PUT fails, the method returns null before any creation request is sent.
        using (var put = Request(HttpMethod.Put, $"/api/blobs/{Uri.EscapeDataString(key)}"))
        {
            put.Content = new ByteArrayContent(bytes);
            put.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            using var pr = await Http.SendAsync(put, ct);
            if (!pr.IsSuccessStatusCode) return null;
        }

        // startedAt assumes the recording ended now: with durationSec 1800 it is UTC now minus 30
        // minutes, written with the round-trip o format. Participants are reduced to nom and
        // contactUuid.
        var body = JsonSerializer.Serialize(new
        {
            blobKey = key,
            blobSize = bytes.Length,
            durationSec,
            title,
            companyName,
            participants = participants.Select(p => new { nom = p.Nom, contactUuid = p.ContactUuid }),
            deviceId,
            startedAt = DateTime.UtcNow.AddSeconds(-durationSec).ToString("o"),
        });
        using var post = Request(HttpMethod.Post, "/api/meetings");
        post.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var resp = await Http.SendAsync(post, ct);
        // If creation fails after a successful PUT, null is returned and the uploaded blob is left
        // in place.
        if (!resp.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        return ParseMeeting(doc.RootElement);
    }

    // ---------------- Parsing ----------------
    static MeetingAccess ParseAccess(JsonElement e)
    {
        // allowed is true only for a JSON literal true, so a string "true" or the number 1 counts
        // as denied. A missing or non-numeric daysLeft stays null, while credits falls back to 0.
        // GetInt32 throws on a fractional or out-of-range number, which the callers' catch turns
        // into Unknown.
        var allowed = e.TryGetProperty("allowed", out var a) && a.ValueKind == JsonValueKind.True;
        var reason = Str(e, "reason");
        var days = e.TryGetProperty("daysLeft", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetInt32() : (int?)null;
        var credits = e.TryGetProperty("credits", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 0;
        return new MeetingAccess(allowed, reason, days, credits);
    }

    /// <summary>
    /// Missing fields get defaults instead of errors. StartedAt falls back to the current local
    /// time, and Participants and Speakers fall back to empty lists. Transcript and Summary stay
    /// null, so an absent transcript can be told apart from an empty one.
    /// </summary>
    static Meeting ParseMeeting(JsonElement e) => new()
    {
        Id = Str(e, "id"),
        StartedAt = (DateTime.TryParse(Str(e, "startedAt"), out var sa) ? sa : DateTime.Now).ToLocalTime(),
        DurationSec = Int(e, "durationSec"),
        Title = Str(e, "title"),
        State = Str(e, "state"),
        Error = Str(e, "error"),
        Lang = Str(e, "lang"),
        CompanyName = Str(e, "companyName"),
        Participants = e.TryGetProperty("participants", out var p) && p.ValueKind == JsonValueKind.Array
            ? p.EnumerateArray().Select(x => new MeetingParticipant(Str(x, "nom"), Str(x, "contactUuid"))).ToList()
            : new(),
        Transcript = e.TryGetProperty("transcript", out var t) && t.ValueKind == JsonValueKind.Array
            ? t.EnumerateArray().Select(s => new MeetingSegment(Dbl(s, "start"), Dbl(s, "end"), Str(s, "text"))
                { Speaker = Str(s, "speaker") }).ToList()
            : null,
        Speakers = e.TryGetProperty("speakers", out var sp) && sp.ValueKind == JsonValueKind.Array
            ? sp.EnumerateArray().Select(v => new MeetingVoice
            {
                Cle = Str(v, "cle"),
                Nom = Str(v, "nom"),
                ContactUuid = Str(v, "contactUuid"),
                Auto = v.TryGetProperty("auto", out var au) && au.ValueKind == JsonValueKind.True,
                Tours = Int(v, "tours"),
                Secondes = Dbl(v, "secondes"),
            }).ToList()
            : new(),
        Summary = e.TryGetProperty("summary", out var s) && s.ValueKind == JsonValueKind.Object ? ParseSummary(s) : null,
    };

    /// <summary>
    /// Each list tolerates a missing field, and engagements and facts skip non-object entries.
    /// Company facts get an empty string as the person because personne is not read for them.
    /// </summary>
    static MeetingSummary ParseSummary(JsonElement e) => new()
    {
        Titre = Str(e, "titre"),
        Resume = Str(e, "resume"),
        Decisions = Strings(e, "decisions"),
        PointsEnSuspens = Strings(e, "points_en_suspens"),
        Engagements = Objects(e, "engagements").Select(x => new MeetingCommitment(Str(x, "qui"), Str(x, "quoi"), Str(x, "quand"), Str(x, "extrait"))).ToList(),
        FaitsPersonnes = Objects(e, "faits_personnes").Select(x => new MeetingFact(Str(x, "personne"), Str(x, "fait"), Str(x, "extrait"))).ToList(),
        FaitsSociete = Objects(e, "faits_societe").Select(x => new MeetingFact("", Str(x, "fait"), Str(x, "extrait"))).ToList(),
    };

    /// <summary>
    /// A missing or non-number value gives 0; GetInt32 throws for a number such as 2.5 or one
    /// beyond the int range.
    /// </summary>
    static int Int(JsonElement e, string p) => e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
    static double Dbl(JsonElement e, string p) => e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
    /// <summary>
    /// Null entries become empty strings and blank ones are dropped, so ["a", " ", null] yields
    /// only a. A non-string element such as a number makes GetString throw.
    /// </summary>
    static List<string> Strings(JsonElement e, string p) =>
        e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Select(x => x.GetString() ?? "").Where(s => s.Trim().Length > 0).ToList()
            : new();
    /// <summary>
    /// Returns a lazy sequence filtered to object entries. The caller's ToList runs it while the
    /// JsonDocument is still undisposed, which the enumeration needs.
    /// </summary>
    static IEnumerable<JsonElement> Objects(JsonElement e, string p) =>
        e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object)
            : Enumerable.Empty<JsonElement>();
}
