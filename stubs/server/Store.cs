// Stand-in for the central PhoneCrmPc server: the in-memory store behind its routes, the /ws feed,
// plus small helpers (reading JSON bodies, matching phone numbers, checking booking settings, reading
// a pasted LinkedIn profile). Everything is lost when the process stops.
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PhoneCrmPc.Stubs.Server;

internal sealed record Change(long Seq, string DeviceId, string Entity, string RowUuid, string Op, string Hlc, JsonElement? Data);
internal sealed record Invite(string Token, string ContactId, string Name, string Phone, string Email, string Url, DateTimeOffset CreatedAt);
internal sealed record NewsItem(int Id, string EntityKind, string Entity, string Title, string Url, string Source, string Date);
internal sealed record Sms(string Number, string Body, bool Incoming, long At);
internal sealed record Participant(string Nom, string ContactUuid);
internal sealed record ContactInfo(string Name, string Company);

internal sealed class Caldav(string url, string username)
{
    public string Url { get; } = url;
    public string Username { get; } = username;
    public string Status { get; set; } = "linked";
    public string? LastError { get; set; }
}

internal sealed class Speaker
{
    public string Cle { get; init; } = "";
    public string Nom { get; set; } = "";
    public string ContactUuid { get; set; } = "";
}

internal sealed class Voice
{
    public string Id { get; init; } = "";
    public string Label { get; set; } = "";
    public string ContactUuid { get; init; } = "";
    public string DeviceId { get; set; } = "";
    public int Samples { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

internal sealed class MeetingRow
{
    public string Id { get; init; } = "";
    public string BlobKey { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string StartedAt { get; init; } = "";
    public int DurationSec { get; init; }
    public string Title { get; init; } = "";
    public string CompanyName { get; set; } = "";
    public List<Participant> Participants { get; init; } = [];
    public List<Speaker> Speakers { get; } = [];
    public DateTimeOffset CreatedAt { get; init; }
    public string State { get; private set; } = "queued";
    public string Error { get; private set; } = "";

    /// <summary>There is no transcription engine here, so every meeting ends in this state.</summary>
    public void NoEngine()
    {
        State = "error";
        Error = "no transcription engine on the stand-in server";
    }

    /// <summary>The shape MeetingsClient parses; no transcript and no summary since nothing was transcribed.</summary>
    public object ToJson() => new
    {
        id = Id, startedAt = StartedAt, durationSec = DurationSec, title = Title, state = State, error = Error,
        lang = "", companyName = CompanyName,
        participants = Participants.Select(p => new { nom = p.Nom, contactUuid = p.ContactUuid }).ToList(),
        speakers = Speakers.Select(v => new { cle = v.Cle, nom = v.Nom, contactUuid = v.ContactUuid, auto = false, tours = 0, secondes = 0 }).ToList(),
    };
}

/// <summary>A synced row as it stands after the log: the change with the highest hlc wins.</summary>
internal sealed class Row
{
    public long Hlc = long.MinValue;
    public bool Deleted;
    public readonly Dictionary<string, JsonElement> Data = new();

    public string Col(string name)
        => !Data.TryGetValue(name, out var v) ? ""
            : v.ValueKind == JsonValueKind.String ? v.GetString() ?? ""
            : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : "";
}

internal sealed class Store
{
    public readonly object Gate = new();

    public bool IsPaid;
    public DateTimeOffset PaidUntil;

    public readonly List<Change> Log = [];   // Log[i].Seq == i + 1
    public readonly HashSet<string> Devices = [];
    public readonly Dictionary<(string Entity, string RowUuid), Row> Rows = new();
    public readonly SortedDictionary<string, byte[]> Blobs = new(StringComparer.Ordinal);
    public readonly List<(DateTimeOffset At, JsonElement Body)> Commands = [];
    public readonly Dictionary<string, JsonElement> BookingConfig = new();
    public readonly List<Invite> Invites = [];
    public Caldav? Calendar;
    public readonly Dictionary<string, MeetingRow> Meetings = new();
    public readonly Dictionary<string, Voice> Voices = new();
    public readonly Dictionary<string, int> SpamReports = new();
    public readonly List<NewsItem> News = [];
    public int NextNewsId = 1;
    public readonly List<Sms> Sms = [];
    public string EnrichMonth = "";
    public int EnrichCount;

    /// <summary>Appends a change to the log and folds it into <see cref="Rows"/>.</summary>
    public void Append(Change c)
    {
        Log.Add(c with { Seq = Log.Count + 1 });
        if (!Rows.TryGetValue((c.Entity, c.RowUuid), out var row)) Rows[(c.Entity, c.RowUuid)] = row = new Row();
        var hlc = long.Parse(c.Hlc);
        if (hlc < row.Hlc) return;
        row.Hlc = hlc;
        row.Deleted = c.Op.Equals("delete", StringComparison.OrdinalIgnoreCase);
        if (c.Data is { } data)
            foreach (var p in data.EnumerateObject()) row.Data[p.Name] = p.Value;
    }

    private IEnumerable<Row> Live(string entity)
        => Rows.Where(r => r.Key.Entity == entity && !r.Value.Deleted).Select(r => r.Value);

    /// <summary>The synced contact owning a number (entity "number" rows point to "contact" rows).</summary>
    public ContactInfo? FindContactByNumber(string number)
    {
        foreach (var n in Live("number"))
        {
            if (!Phone.Same(n.Col("number_normalized"), number) && !Phone.Same(n.Col("number"), number)) continue;
            if (Rows.TryGetValue(("contact", n.Col("contact_uuid")), out var c) && !c.Deleted && c.Col("name").Trim().Length > 0)
                return new ContactInfo(c.Col("name").Trim(), c.Col("company").Trim());
        }
        return null;
    }

    /// <summary>
    /// The numbers, e-mail and links of the synced contacts whose name matches (accents and case
    /// aside) and, when a company is given, whose company matches too; empty lists without a name.
    /// </summary>
    public (List<object> Phones, List<object> Emails, List<object> Profiles) Coordinates(string name, string company)
    {
        var (phones, emails, profiles) = (new List<object>(), new List<object>(), new List<object>());
        var (wantedName, wantedCompany) = (Fold(name), Fold(company));
        if (wantedName.Length == 0) return (phones, emails, profiles);
        foreach (var ((entity, uuid), c) in Rows)
        {
            if (entity != "contact" || c.Deleted || Fold(c.Col("name")) != wantedName) continue;
            if (wantedCompany.Length > 0 && Fold(c.Col("company")) != wantedCompany) continue;
            foreach (var n in Live("number").Where(n => n.Col("contact_uuid") == uuid))
                phones.Add(new { numero = n.Col("number"), libelle = n.Col("label"), source = "crm" });
            if (c.Col("email").Trim() is { Length: > 0 } email) emails.Add(new { adresse = email, libelle = "", source = "crm" });
            foreach (var l in Live("link").Where(l => l.Col("contact_uuid") == uuid))
                profiles.Add(new { url = l.Col("value"), plateforme = l.Col("kind"), source = "crm" });
        }
        return (phones, emails, profiles);
    }

    /// <summary>Text without accents, in lower case and trimmed, for matching names.</summary>
    private static string Fold(string s)
        => new string(s.Trim().Normalize(NormalizationForm.FormD)
            .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark).ToArray()).ToLowerInvariant();

    /// <summary>Distinct companies plus distinct people among the synced contacts.</summary>
    public int WatchedEntities()
    {
        var contacts = Live("contact").ToList();
        int Distinct(string col) => contacts.Select(c => c.Col(col).Trim()).Where(v => v.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count();
        return Distinct("company") + Distinct("name");
    }

    /// <summary>The stored settings over the defaults the client's parser uses.</summary>
    public Dictionary<string, object> BookingConfigJson()
    {
        var json = new Dictionary<string, object>
        {
            ["enabled"] = false, ["title"] = "", ["slotMinutes"] = 30, ["leadHours"] = 24, ["horizonDays"] = 14,
            ["tz"] = "", ["week"] = new Dictionary<string, object>(),
            // No public booking page is served here, so there is no page address to give.
            ["url"] = "",
        };
        foreach (var (k, v) in BookingConfig) json[k] = v;
        return json;
    }

    public object MeetingAccess()
    {
        if (!IsPaid) return new { allowed = false, reason = "expired", daysLeft = 0, credits = 0 };
        var days = Math.Max(0, (int)Math.Ceiling((PaidUntil - DateTimeOffset.UtcNow).TotalDays));
        return new { allowed = true, reason = "active", daysLeft = days, credits = 0 };
    }

    /// <summary>Names a speaker of a meeting and enrolls that voice (by CRM contact when given, else by name).</summary>
    public void NameSpeaker(MeetingRow m, string cle, string nom, string contactUuid)
    {
        var speaker = m.Speakers.Find(v => v.Cle == cle);
        if (speaker is null) m.Speakers.Add(speaker = new Speaker { Cle = cle });
        speaker.Nom = nom;
        speaker.ContactUuid = contactUuid;

        var voice = Voices.Values.FirstOrDefault(v => contactUuid.Length > 0
            ? v.ContactUuid == contactUuid
            : v.ContactUuid.Length == 0 && string.Equals(v.Label, nom, StringComparison.OrdinalIgnoreCase));
        if (voice is null)
        {
            voice = new Voice { Id = Guid.NewGuid().ToString("N"), ContactUuid = contactUuid };
            Voices[voice.Id] = voice;
        }
        voice.Label = nom;
        voice.DeviceId = m.DeviceId;
        voice.Samples++;
        voice.UpdatedAt = DateTimeOffset.UtcNow;
    }

    public void CountEnrich()
    {
        var month = DateTimeOffset.UtcNow.ToString("yyyy-MM");
        if (EnrichMonth != month) { EnrichMonth = month; EnrichCount = 0; }
        EnrichCount++;
    }
}

/// <summary>The open /ws sockets; each message goes to all of them as one text frame.</summary>
internal sealed class Feed
{
    private readonly List<(WebSocket Socket, SemaphoreSlim Sending)> _sockets = [];

    /// <summary>Keeps the socket in the feed until it closes; what the client sends is ignored.</summary>
    public async Task Serve(WebSocket ws, CancellationToken ct)
    {
        var entry = (ws, new SemaphoreSlim(1, 1));
        lock (_sockets) _sockets.Add(entry);
        try
        {
            var buffer = new byte[1024];
            while (ws.State == WebSocketState.Open)
                if ((await ws.ReceiveAsync(buffer, ct)).MessageType == WebSocketMessageType.Close)
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally { lock (_sockets) _sockets.Remove(entry); }
    }

    /// <summary>Sends the message to every open socket, dropping those that closed; returns how many got it.</summary>
    public async Task<int> Send(object message)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        List<(WebSocket Socket, SemaphoreSlim Sending)> open;
        lock (_sockets)
        {
            _sockets.RemoveAll(x => x.Socket.State != WebSocketState.Open);
            open = [.. _sockets];
        }
        var sent = 0;
        foreach (var (ws, sending) in open)
        {
            // A socket takes one send at a time.
            await sending.WaitAsync();
            try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); sent++; }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { lock (_sockets) _sockets.RemoveAll(x => x.Socket == ws); }
            finally { sending.Release(); }
        }
        return sent;
    }
}

internal static class Json
{
    /// <summary>The request body as a JSON object, or null when it is empty, malformed or not an object.</summary>
    public static async Task<JsonElement?> Read(HttpRequest req)
    {
        try
        {
            using var doc = await JsonDocument.ParseAsync(req.Body);
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (JsonException) { return null; }
    }

    public static string Str(JsonElement e, string p)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>A long sent either as a JSON number or as a string of digits.</summary>
    public static bool TryLong(JsonElement e, string p, out long value)
    {
        value = 0;
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(p, out var v)) return false;
        return v.ValueKind switch
        {
            JsonValueKind.Number => v.TryGetInt64(out value),
            JsonValueKind.String => long.TryParse(v.GetString(), System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out value),
            _ => false,
        };
    }

    /// <summary>An array of strings, or null when absent or holding anything else.</summary>
    public static List<string>? Strings(JsonElement e, string p)
    {
        if (!e.TryGetProperty(p, out var v) || v.ValueKind != JsonValueKind.Array) return null;
        var list = new List<string>();
        foreach (var x in v.EnumerateArray())
        {
            if (x.ValueKind != JsonValueKind.String) return null;
            list.Add(x.GetString() ?? "");
        }
        return list;
    }
}

internal static class Phone
{
    public static string Digits(string s) => new(s.Where(char.IsAsciiDigit).ToArray());

    /// <summary>Same number when the digits match, or (national vs international form, e.g.
    /// 06… and +336…) when the last 9 digits match.</summary>
    public static bool Same(string a, string b)
    {
        var (da, db) = (Digits(a), Digits(b));
        if (da.Length == 0 || db.Length == 0) return false;
        return da == db || (da.Length >= 9 && db.Length >= 9 && da[^9..] == db[^9..]);
    }
}

internal static class Booking
{
    /// <summary>Null when the key and its value are acceptable; null values are allowed (they reset to default).</summary>
    public static string? CheckKey(string key, JsonElement v)
    {
        if (v.ValueKind == JsonValueKind.Null && key is "enabled" or "title" or "tz" or "slotMinutes" or "leadHours" or "horizonDays" or "week")
            return null;
        return key switch
        {
            "enabled" => v.ValueKind is JsonValueKind.True or JsonValueKind.False ? null : "enabled must be true or false",
            "title" or "tz" => v.ValueKind == JsonValueKind.String ? null : key + " must be a string",
            "slotMinutes" or "leadHours" or "horizonDays" =>
                v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) && n >= 0 ? null : key + " must be a whole number ≥ 0",
            "week" => WeekError(v),
            _ => "unknown setting: " + key,
        };
    }

    private static string? WeekError(JsonElement week)
    {
        if (week.ValueKind != JsonValueKind.Object) return "week must be an object";
        foreach (var day in week.EnumerateObject())
        {
            if (day.Value.ValueKind != JsonValueKind.Array) return $"week.{day.Name} must be an array";
            foreach (var w in day.Value.EnumerateArray())
                if (w.ValueKind != JsonValueKind.Array || w.GetArrayLength() != 2
                    || w.EnumerateArray().Any(x => x.ValueKind != JsonValueKind.String))
                    return $"week.{day.Name} must hold [\"HH:mm\",\"HH:mm\"] pairs";
        }
        return null;
    }
}

/// <summary>Reads a pasted LinkedIn profile without any AI: only what the text plainly holds.</summary>
internal static class LinkedIn
{
    private static readonly Regex Url = new(@"(?:https?://)?(?:[a-z0-9-]+\.)?linkedin\.com/in/[^\s""'<>()\[\]]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Email = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant);
    // The separators between digits are spaces, dots, brackets and dashes within one line.
    private static readonly Regex Tel = new(@"\+?\d(?:[\d.()-]|[^\S\r\n]){7,}\d", RegexOptions.CultureInvariant);

    public static Dictionary<string, object> Parse(string text, string hint)
    {
        var fullName = hint.Trim();
        if (fullName.Length == 0)
            fullName = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
        var url = Url.Match(text) is { Success: true } u ? u.Value.TrimEnd('.', ',', ';', ':') : "";
        var email = Email.Match(text) is { Success: true } e ? e.Value.TrimEnd('.') : "";
        // A run of digits counts as a phone number when it holds 9 to 15 digits (so "2019 - 2021" does not).
        var tel = Tel.Matches(text).Select(m => m.Value.Trim())
            .FirstOrDefault(v => Phone.Digits(v).Length is >= 9 and <= 15) ?? "";
        return new Dictionary<string, object>
        {
            ["fullName"] = fullName, ["titre"] = "", ["poste"] = "", ["entreprise"] = "", ["localisation"] = "",
            ["email"] = email, ["telephone"] = tel, ["url"] = url, ["siteWeb"] = "", ["resume"] = "",
            ["experiences"] = Array.Empty<object>(), ["formations"] = Array.Empty<object>(), ["competences"] = Array.Empty<string>(),
        };
    }
}
