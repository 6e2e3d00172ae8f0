/*
 * Sends contact lookups to a remote enrichment API and turns its loosely shaped JSON replies into
 * immutable result records. FindCoordinatesAsync and ReverseAsync each post one request through
 * the inherited HTTP client and pass the response text to the public static ParseCoordinates or
 * ParseReverse, which can also be called directly on stored JSON. Both parsers read fields from a
 * "resultat" object through the shared Items and Val helpers, which return empty lists or null
 * rather than failing when a section is absent or has the wrong type. Sources reads the top-level
 * "sources" array.
 */
using System.Text.Json;

namespace PhoneCrmPc.Core.Sync;

// URL + libellé + type d'une source consultée.
public sealed record LookupSource(string Url, string Title, string Kind);

// Résultat d'un "Trouver les coordonnées de ce contact".
// Phones / Emails / Profiles = FoundItem avec libellé + Source.
public sealed record CoordResult(
    IReadOnlyList<FoundItem> Phones,
    IReadOnlyList<FoundItem> Emails,
    IReadOnlyList<FoundItem> Profiles,
    FoundItem? Address,
    FoundItem? EmailPattern,
    IReadOnlyList<LookupSource> Sources)
{
    /// <summary>
    /// Sources is not checked, so a reply that lists consulted sources but found nothing still
    /// counts as empty.
    /// </summary>
    public bool IsEmpty => Phones.Count == 0 && Emails.Count == 0 && Profiles.Count == 0 && Address is null && EmailPattern is null;
}

// Résultat d'un lookup INVERSE (numéro → identité + ville + sources).
public sealed record ReverseResult(
    FoundItem? Owner,
    FoundItem? Activity,
    FoundItem? City,
    string Type,                 // « inconnu » par défaut
    double Confidence,           // 0 par défaut
    IReadOnlyList<FoundItem> Facts,
    IReadOnlyList<LookupSource> Sources)
{
    /// <summary>
    /// A reverse lookup counts as identified only when an owner value with non-whitespace text was
    /// parsed; an activity or city alone does not qualify.
    /// </summary>
    public bool Identified => !string.IsNullOrWhiteSpace(Owner?.Value);
}

// Client de l'enrichissement deep côté PC (coordonnées + lookup inverse). Réutilise ApiClientBase.
// Robustesse : ParseCoordinates / ParseReverse sont tolérants aux variantes de schéma.
public sealed class DeepLookupClient : ApiClientBase
{
    // Peut être long → timeout allongé.
    public DeepLookupClient(string baseUrl, string secret, HttpClient? http = null)
        : base(baseUrl, secret, http, TimeSpan.FromSeconds(240)) { }

    // ── Trouver les coordonnées d'un tiers (/api/enrich/coordonnees) ─────────
    public async Task<CoordResult> FindCoordinatesAsync(string name = "", string company = "", string role = "",
        string city = "", string hints = "", CancellationToken ct = default)
    {
        // Only non-blank arguments are sent, and they are trimmed; for example city "  Lyon "
        // becomes "Lyon", and an empty hints value is left out of the body entirely.
        var body = new Dictionary<string, string>();
        Put("name", name); Put("company", company); Put("role", role); Put("city", city); Put("hints", hints);
        using var req = JsonPost("/api/enrich/coordonnees", body);
        using var resp = await Http.SendAsync(req, ct);
        // Throws HttpRequestException on a non-success status, so the parser only ever sees the
        // bodies of successful responses.
        resp.EnsureSuccessStatusCode();
        return ParseCoordinates(await resp.Content.ReadAsStringAsync(ct));

        void Put(string k, string v) { if (!string.IsNullOrWhiteSpace(v)) body[k] = v.Trim(); }
    }

    public static CoordResult ParseCoordinates(string json)
    {
        // Invalid JSON throws here; every returned value is a string read out of the document
        // before it is disposed.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing "resultat" leaves a default element whose kind is Undefined, which makes Items
        // return empty lists and Val return null.
        var r = root.TryGetProperty("resultat", out var x) ? x : default;
        return new CoordResult(
            Items(r, "telephones", "numero", "libelle"),
            Items(r, "emails", "adresse", "libelle"),
            Items(r, "profils", "url", "plateforme"),
            Val(r, "adresse"),
            Val(r, "schema_email"),
            Sources(root));
    }

    // ── Lookup INVERSE (/api/enrich/inverse) ──
    public async Task<ReverseResult> ReverseAsync(string number, CancellationToken ct = default)
    {
        using var req = JsonPost("/api/enrich/inverse", new { number });
        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        return ParseReverse(await resp.Content.ReadAsStringAsync(ct));
    }

    public static ReverseResult ParseReverse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var r = root.TryGetProperty("resultat", out var x) ? x : default;
        return new ReverseResult(
            Val(r, "titulaire"),
            Val(r, "activite"),
            Val(r, "ville"),
            (r.ValueKind == JsonValueKind.Object && r.TryGetProperty("type", out var ty) && ty.ValueKind == JsonValueKind.String) ? (ty.GetString() ?? "inconnu") : "inconnu",
            (r.ValueKind == JsonValueKind.Object && r.TryGetProperty("confiance", out var c) && c.ValueKind == JsonValueKind.Number) ? c.GetDouble() : 0.0,
            Items(r, "a_noter", "texte", ""),
            Sources(root));
    }

    // ── Helpers tolérants ────────────────────────────────────────────────────
    private static IReadOnlyList<FoundItem> Items(JsonElement root, string array, string valueKey, string labelKey)
    {
        var list = new List<FoundItem>();
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(array, out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var el in arr.EnumerateArray())
            {
                // Example: [{"numero":" 0601 ","libelle":"mobile"}, "x", {"numero":""}] yields one
                // item with value "0601" and label "mobile", because the string entry and the
                // blank value are skipped.
                if (el.ValueKind != JsonValueKind.Object) continue;
                var val = Str(el, valueKey).Trim();
                if (val.Length == 0) continue;
                list.Add(new FoundItem(val, labelKey.Length == 0 ? "" : Str(el, labelKey).Trim(), Str(el, "source").Trim()));
            }
        return list;
    }

    private static FoundItem? Val(JsonElement root, string prop)
    {
        // The property must be an object that holds "valeur"; a bare string value is treated as
        // absent, and so is a blank "valeur".
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(prop, out var v) || v.ValueKind != JsonValueKind.Object) return null;
        var val = Str(v, "valeur").Trim();
        return val.Length == 0 ? null : new FoundItem(val, "", Str(v, "source").Trim());
    }

    private static IReadOnlyList<LookupSource> Sources(JsonElement root)
    {
        var list = new List<LookupSource>();
        // Sources are read from the top level of the reply, beside "resultat" rather than inside
        // it; a missing or non-array "sources" gives an empty list.
        if (!root.TryGetProperty("sources", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var el in arr.EnumerateArray())
            if (el.ValueKind == JsonValueKind.Object)
                list.Add(new LookupSource(Str(el, "url"), Str(el, "title"), Str(el, "kind")));
        return list;
    }
}
