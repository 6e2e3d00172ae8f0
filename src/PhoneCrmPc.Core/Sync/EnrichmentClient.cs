/*
 * Sends a contact's name, company, number and email to a remote enrichment service and turns the
 * JSON reply into flat lists of sources, suggestions and images. EnrichAsync posts once and parses
 * the whole body. EnrichStreamAsync reads a server-sent event stream, reports source and phase
 * events through a callback, and returns the result event. EnrichPhotosAsync asks only for images.
 * All three build the body with BodyFor, send it through the base class's JsonPost and Http, and
 * pass the response to NoteSubscriptionAsync before throwing HttpRequestException on a non-success
 * status. ParseElement reads the result, and Flatten maps its nested suggestion object into
 * EnrichSuggestion entries.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace PhoneCrmPc.Core.Sync;

public sealed record EnrichSource(string Url, string Title, string Kind);
public sealed record EnrichImage(string Url, string Kind, string Source);
/// <summary>Progression SSE : type=source (Kind/Title) ou type=phase (Phase). Result final → EnrichmentResult.</summary>
public sealed record EnrichProgress(string Type, string KindOrPhase, string Title);

/// <summary>
/// One flattened suggestion. Flatten sets Target to fact, address, job_title, link, person or date,
/// and Section to pro or perso; the defaults fact and pro apply wherever Flatten does not override
/// them.
/// </summary>
public sealed class EnrichSuggestion
{
    public string Label { get; init; } = "";
    public string Value { get; init; } = "";
    /// <summary>
    /// For the scalar fields this comes from the backend's "confiance" value; for list entries
    /// Flatten uses a fixed constant per kind, from 0.6 to 0.9.
    /// </summary>
    public double Confidence { get; init; }
    public string Source { get; init; } = "";
    public string Target { get; init; } = "fact";
    public string Section { get; init; } = "pro";

    // Enrichissement profond (articles, actualités, profils, prises de parole…).
    /// <summary>Résumé long de l'article/contenu (Summary) — SANS tronquer.</summary>
    public string Summary { get; init; } = "";
    /// <summary>Nom du contact personnel (proche).</summary>
    public string Name { get; init; } = "";
    /// <summary>Relation du proche (conjoint, parent…).</summary>
    public string Relation { get; init; } = "";
    /// <summary>Date importante : libellé ET date, additionnés DANS Value (ligne unique).</summary>
    public string DateLabel { get; init; } = "";
    /// <summary>
    /// Holds the raw date alone, left empty when the backend gave none; the combined "label : date"
    /// text is in Value.
    /// </summary>
    public string DateValue { get; init; } = "";
}

/// <summary>
/// The lists are get-only and filled by ParseElement; Model and TookMs stay "" and 0 when the reply
/// lacks them.
/// </summary>
public sealed class EnrichmentResult
{
    public List<EnrichSource> Sources { get; } = [];
    public List<EnrichSuggestion> Suggestions { get; } = [];
    public List<EnrichImage> Images { get; } = [];
    public string Model { get; set; } = "";
    public int TookMs { get; set; }
}

/// <summary>Client d'enrichissement : POST {base}/api/enrich (et variantes photos / streaming).</summary>
public sealed class EnrichmentClient : ApiClientBase
{
    /// <param name="http">Client HttpClient injecté (optionnel).
    /// Timeout 180 s : l'endpoint multi-sources + rédaction peut être long.</param>
    public EnrichmentClient(string baseUrl, string secret, HttpClient? http = null)
        : base(baseUrl, secret, http, TimeSpan.FromSeconds(180)) { }

    /// <summary>
    /// Holds only the fields shared by every endpoint; each caller then adds role and sources, or
    /// the vision flag.
    /// </summary>
    private static Dictionary<string, object?> BodyFor(EnrichInput input) => new()
    {
        ["name"] = input.Name, ["company"] = input.Company, ["number"] = input.Number, ["email"] = input.Email,
    };

    /// <summary>Défauts des sources depuis les réglages locaux.</summary>
    public static Dictionary<string, bool> DefaultSources()
    {
        // Settings are reloaded on each call, and the dictionary keys are the source identifiers
        // sent in the request's "sources" field.
        var s = SettingsService.Load().EnrichmentSources;
        return new()
        {
            ["registre"] = s.Registre, ["web"] = s.Web, ["news"] = s.News, ["bodacc"] = s.Bodacc,
            ["wikipedia"] = s.Wikipedia, ["site"] = s.Site, ["pappers"] = s.Pappers, ["personne"] = s.Personne,
        };
    }

    public async Task<EnrichmentResult> EnrichAsync(EnrichInput input, IReadOnlyDictionary<string, bool>? sources = null, CancellationToken ct = default)
    {
        var body = BodyFor(input);
        body["role"] = input.Role;
        // When the caller passes no dictionary, the locally configured sources are sent.
        body["sources"] = sources ?? DefaultSources();
        using var req = JsonPost("/api/enrich", body);
        using var resp = await Http.SendAsync(req, ct);
        // This runs before the status check, so error responses reach it too.
        await NoteSubscriptionAsync(resp, ct);
        if (!resp.IsSuccessStatusCode) throw new HttpRequestException($"enrich HTTP {(int)resp.StatusCode}");
        // The whole body is buffered as a string; sections missing from it are skipped rather than
        // treated as errors.
        return Parse(await resp.Content.ReadAsStringAsync(ct));
    }

    /// <summary>Visuels à la demande — POST /api/enrich/photos.</summary>
    public async Task<List<EnrichImage>> EnrichPhotosAsync(EnrichInput input, CancellationToken ct = default)
    {
        var body = BodyFor(input);
        // The photos request carries the vision flag but neither role nor sources.
        body["vision"] = true;
        using var req = JsonPost("/api/enrich/photos", body);
        using var resp = await Http.SendAsync(req, ct);
        await NoteSubscriptionAsync(resp, ct);
        if (!resp.IsSuccessStatusCode) throw new HttpRequestException($"enrich-photos HTTP {(int)resp.StatusCode}");
        var images = new List<EnrichImage>();
        // The brace-less using covers the whole if statement, so the document is disposed only
        // after the loop; images without a url are dropped.
        using (var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct)))
            if (doc.RootElement.TryGetProperty("images", out var im) && im.ValueKind == JsonValueKind.Array)
                foreach (var i in im.EnumerateArray())
                {
                    var u = Str(i, "url"); if (u.Length > 0) images.Add(new EnrichImage(u, Str(i, "kind"), Str(i, "source")));
                }
        return images;
    }

    /// <summary>Variante streaming (/api/enrich/stream) : les sources arrivent une à une + phases ;
    /// le résultat FINAL (même forme que /api/enrich) arrive avec l'évènement type=result.
    /// Consommé en lecture incrémentale (HttpCompletionOption.ResponseHeadersRead).</summary>
    public async Task<EnrichmentResult> EnrichStreamAsync(EnrichInput input,
        IReadOnlyDictionary<string, bool> sources, Action<EnrichProgress> onProgress,
        CancellationToken ct = default)
    {
        var body = BodyFor(input);
        body["role"] = input.Role;
        // The parameter is declared non-nullable, but a null still falls back to the configured
        // sources, as in EnrichAsync.
        body["sources"] = sources ?? DefaultSources();
        using var req = JsonPost("/api/enrich/stream", body);
        req.Headers.Accept.ParseAdd("text/event-stream");
        // ResponseHeadersRead makes SendAsync return as soon as headers arrive, so events are
        // handled while the server is still writing instead of after the whole stream is buffered.
        using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        await NoteSubscriptionAsync(resp, ct);
        if (!resp.IsSuccessStatusCode) throw new HttpRequestException($"enrich-stream HTTP {(int)resp.StatusCode}");
        using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);
        EnrichmentResult? final = null;
        string? line;
        while ((line = await reader.ReadLineAsync(ct)) is not null)
        {
            // Only data lines carry payloads; event, id, comment and blank lines are skipped, and
            // each data line must hold one complete JSON object or JsonDocument.Parse throws.
            if (!line.StartsWith("data:")) continue;
            // Dropping the five-character prefix and trimming turns "data: {\"type\":\"phase\"}"
            // into "{\"type\":\"phase\"}".
            var data = line.Substring(5).Trim();
            if (data.Length == 0) continue;
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            // A type not listed here falls through and is ignored.
            switch (Str(root, "type"))
            {
                case "source":
                    onProgress(new EnrichProgress("source", Str(root, "kind"), Str(root, "title")));
                    break;
                case "phase":
                    onProgress(new EnrichProgress("phase", Str(root, "phase"), ""));
                    break;
                case "result":
                    // A later result event replaces an earlier one, and a result event without a
                    // "result" property leaves the previous value untouched.
                    if (root.TryGetProperty("result", out var res)) final = ParseElement(res);
                    break;
                case "error":
                    // A server-reported error stops the reading loop and surfaces the server's
                    // message.
                    throw new HttpRequestException("enrich-stream: " + Str(root, "message"));
            }
        }
        // If the stream ends without any usable result event, the call fails instead of returning
        // an empty result.
        return final ?? throw new HttpRequestException("enrich-stream: flux interrompu");
    }

    /// <summary>Forme du résultat backend :
    /// { model, tookMs, sources:[{url,title,kind}], suggestions:{…}, images:[{url,kind,source}] }.
    /// Les sections manquantes sont ignorées (pas d'erreur).</summary>
    private static EnrichmentResult Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return ParseElement(doc.RootElement);
    }

    /// <summary>
    /// A null model becomes "", a tookMs that is not a 32-bit integer is ignored, and source
    /// entries are kept even with empty fields, whereas images need a url.
    /// </summary>
    private static EnrichmentResult ParseElement(JsonElement root)
    {
        var r = new EnrichmentResult();
        if (root.TryGetProperty("model", out var model)) r.Model = model.GetString() ?? "";
        if (root.TryGetProperty("tookMs", out var took) && took.TryGetInt32(out var t)) r.TookMs = t;
        if (root.TryGetProperty("sources", out var srcs) && srcs.ValueKind == JsonValueKind.Array)
            foreach (var s in srcs.EnumerateArray())
                r.Sources.Add(new(Str(s, "url"), Str(s, "title"), Str(s, "kind")));
        if (root.TryGetProperty("suggestions", out var sug) && sug.ValueKind == JsonValueKind.Object)
            Flatten(sug, r.Suggestions);
        if (root.TryGetProperty("images", out var imgs) && imgs.ValueKind == JsonValueKind.Array)
            foreach (var i in imgs.EnumerateArray())
            {
                var u = Str(i, "url");
                if (u.Length > 0) r.Images.Add(new EnrichImage(u, Str(i, "kind"), Str(i, "source")));
            }
        return r;
    }

    /// <summary>
    /// Output order is the scalar fields first, then each list in the fixed order below; articles
    /// must come before news, because the news step reads the sources the article step records.
    /// </summary>
    private static void Flatten(JsonElement sug, List<EnrichSuggestion> outList)
    {
        // Each scalar field is an object with valeur, confiance and source; the value is trimmed,
        // and a field that is absent, not an object or blank adds nothing.
        void Add(string key, string label, string target = "fact", string section = "pro")
        {
            if (!sug.TryGetProperty(key, out var f) || f.ValueKind != JsonValueKind.Object) return;
            var v = Str(f, "valeur").Trim();
            if (v.Length == 0) return;
            outList.Add(new EnrichSuggestion
            {
                Label = label, Value = v, Confidence = Num(f, "confiance"),
                Source = Str(f, "source"), Target = target, Section = section
            });
        }

        Add("resume_entreprise", "Résumé entreprise");
        Add("secteur", "Secteur");
        Add("taille", "Taille");
        // The address and job_title targets mark these two values for contact fields rather than
        // for free facts.
        Add("siege", "Siège", target: "address");
        Add("role_contact", "Rôle du contact", target: "job_title");
        Add("angle_approche", "Angle d'approche");
        Add("parcours", "Parcours", section: "perso");

        // Filled only while articles are mapped and read later by the news mapping; an empty
        // source is never added, so news with no source is never dropped here.
        var articleSources = new HashSet<string>();

        EnrichSuggestion? ArticleFrom(JsonElement a)
        {
            var t = Str(a, "titre").Trim();
            if (t.Length == 0) return null;
            var src = Str(a, "source");
            if (src.Length > 0) articleSources.Add(src);
            return new EnrichSuggestion
            {
                Label = "Article", Value = t, Confidence = 0.75, Source = src,
                Summary = Str(a, "resume").Trim()
            };
        }

        // Articles : la source est mémorisée pour dédoublonner les actualités.
        FlattenArray(sug, "articles", ArticleFrom, outList);

        // Dirigeants (nom — fonction).
        FlattenArray(sug, "dirigeants", d =>
        {
            var nom = Str(d, "nom").Trim();
            if (nom.Length == 0) return null;
            var f = Str(d, "fonction").Trim();
            return new EnrichSuggestion
                { Label = "Dirigeant", Value = f.Length == 0 ? nom : nom + " — " + f, Confidence = 0.9, Source = Str(d, "source") };
        }, outList);

        // Actualités (date entre parenthèses), sans celles déjà servies en Article.
        FlattenArray(sug, "actualites", n =>
        {
            var t = Str(n, "titre").Trim();
            if (t.Length == 0) return null;
            var src = Str(n, "source");
            // A news item whose source equals an article's source is skipped, so the same link is
            // not suggested twice.
            if (articleSources.Contains(src)) return null;   // déjà servie en Article
            var d = Str(n, "date").Trim();
            return new EnrichSuggestion
            {
                Label = "Actualité",
                Value = d.Length == 0 ? t : t + " (" + d + ")",
                Confidence = 0.7, Source = src, Summary = Str(n, "resume").Trim()
            };
        }, outList);

        // À retenir.
        FlattenArray(sug, "a_retenir", f =>
        {
            var t = Str(f, "texte").Trim();
            if (t.Length == 0) return null;
            return new EnrichSuggestion { Label = "À retenir", Value = t, Confidence = 0.7, Source = Str(f, "source") };
        }, outList);

        // Profils publics — personne : lien (section perso).
        FlattenArray(sug, "profils_publics", p =>
        {
            var u = Str(p, "url").Trim();
            if (u.Length == 0) return null;
            var platform = Str(p, "plateforme").Trim();
            // The label becomes "Profil " plus the platform name when one is given, and the
            // profile url stands in as Source when the item has none.
            return new EnrichSuggestion
            {
                Label = platform.Length == 0 ? "Profil public" : "Profil " + platform,
                Value = u, Confidence = 0.8, Source = Str(p, "source").Length > 0 ? Str(p, "source") : u,
                Section = "perso", Target = "link"
            };
        }, outList);

        // Prises de parole — personne.
        FlattenArray(sug, "prises_de_parole", p =>
        {
            var t = Str(p, "titre").Trim();
            if (t.Length == 0) return null;
            return new EnrichSuggestion
            {
                Label = "Prise de parole", Value = t, Confidence = 0.7, Source = Str(p, "source"),
                Section = "perso", Summary = Str(p, "resume").Trim()
            };
        }, outList);

        // Publications — personne.
        FlattenArray(sug, "publications", p =>
        {
            var t = Str(p, "titre").Trim();
            if (t.Length == 0) return null;
            return new EnrichSuggestion
            {
                Label = "Publication", Value = t, Confidence = 0.7, Source = Str(p, "source"),
                Section = "perso", Summary = Str(p, "resume").Trim()
            };
        }, outList);

        // Centres d'intérêt — personne.
        FlattenArray(sug, "centres_interet", p =>
        {
            var v = Str(p, "valeur").Trim();
            if (v.Length == 0) return null;
            return new EnrichSuggestion
            {
                Label = "Centre d'intérêt", Value = v, Confidence = 0.6, Source = Str(p, "source"),
                Section = "perso"
            };
        }, outList);

        // Proches — personne + relation.
        FlattenArray(sug, "proches", p =>
        {
            var nom = Str(p, "nom").Trim();
            var rel = Str(p, "relation").Trim();
            // A relative needs both a name and a relation; either one alone is discarded.
            if (nom.Length == 0 || rel.Length == 0) return null;
            return new EnrichSuggestion
            {
                Label = "Proche", Value = nom + " — " + rel, Confidence = 0.6, Source = Str(p, "source"),
                Section = "perso", Target = "person", Name = nom, Relation = rel
            };
        }, outList);

        // Dates importantes : libellé + date ADDITIONNÉS dans Value (ligne unique).
        FlattenArray(sug, "dates_importantes", p =>
        {
            var libelle = Str(p, "libelle").Trim();
            if (libelle.Length == 0) return null;
            var date = Str(p, "date").Trim();
            // For libelle "X" and date "Y" the value is "X : Y"; with no date only the label is
            // kept, and DateValue stays empty.
            return new EnrichSuggestion
            {
                Label = "Date importante",
                Value = date.Length == 0 ? libelle : libelle + " : " + date,
                Confidence = 0.6, Source = Str(p, "source"),
                Section = "perso", Target = "date", DateLabel = libelle, DateValue = date
            };
        }, outList);
    }

    /// <summary>
    /// A missing or non-array key adds nothing, non-object items are skipped, and a map returning
    /// null drops that item, so each mapper only has to handle field content.
    /// </summary>
    private static void FlattenArray(JsonElement sug, string key, Func<JsonElement, EnrichSuggestion?> map, List<EnrichSuggestion> outList)
    {
        if (!sug.TryGetProperty(key, out var arr) || arr.ValueKind != JsonValueKind.Array) return;
        foreach (var item in arr.EnumerateArray())
            if (item.ValueKind == JsonValueKind.Object && map(item) is { } e) outList.Add(e);
    }
}
