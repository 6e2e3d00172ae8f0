/*
 * Sends pasted LinkedIn page text and an optional expected name to the server, then turns the JSON
 * reply into a LinkedInProfile. A non-success status becomes an HttpRequestException, but only
 * after the reply has gone to NoteSubscriptionAsync. The reply is read leniently: a missing or
 * wrongly typed array gives an empty list, and entries of the wrong kind are skipped. Top-level
 * strings are trimmed.
 */
using System.Text.Json;

namespace PhoneCrmPc.Core.Sync;

public sealed record LinkedInExperience(string Poste, string Entreprise, string Periode);
public sealed record LinkedInFormation(string Diplome, string Etablissement, string Periode);

/// <summary>A LinkedIn profile as the server's analysis reads it from pasted page text.</summary>
public sealed class LinkedInProfile
{
    public string FullName { get; init; } = "";
    /// <summary>The headline under the name.</summary>
    public string Titre { get; init; } = "";
    /// <summary>The current position.</summary>
    public string Poste { get; init; } = "";
    public string Entreprise { get; init; } = "";
    public string Localisation { get; init; } = "";
    public string Email { get; init; } = "";
    public string Telephone { get; init; } = "";
    public string Url { get; init; } = "";
    public string SiteWeb { get; init; } = "";
    public string Resume { get; init; } = "";
    public List<LinkedInExperience> Experiences { get; init; } = [];
    public List<LinkedInFormation> Formations { get; init; } = [];
    public List<string> Competences { get; init; } = [];
}

/// <summary>Client of the server's LinkedIn analysis: POST /api/linkedin/parse.</summary>
public sealed class LinkedInClient : ApiClientBase
{
    /// <summary>
    /// The base client gets a 120-second timeout for each request of this client.
    /// </summary>
    public LinkedInClient(string baseUrl, string secret, HttpClient? http = null)
        : base(baseUrl, secret, http, TimeSpan.FromSeconds(120)) { }

    /// <summary>
    /// Reads the profile in <paramref name="text"/>; <paramref name="hint"/> is the name the user
    /// expects. A refusal throws <see cref="HttpRequestException"/> carrying the reply's status.
    /// </summary>
    public async Task<LinkedInProfile> ParseAsync(string text, string? hint, CancellationToken ct = default)
    {
        // A null hint goes out as "", so the body always has both the text and hint fields.
        using var req = JsonPost("/api/linkedin/parse", new { text, hint = hint ?? "" });
        using var resp = await Http.SendAsync(req, ct);
        // The reply is noted before the status check, so a refused reply is noted as well.
        await NoteSubscriptionAsync(resp, ct);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"linkedin HTTP {(int)resp.StatusCode}", null, resp.StatusCode);
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var e = doc.RootElement;
        return new LinkedInProfile
        {
            FullName = Str(e, "fullName").Trim(), Titre = Str(e, "titre").Trim(), Poste = Str(e, "poste").Trim(),
            Entreprise = Str(e, "entreprise").Trim(), Localisation = Str(e, "localisation").Trim(),
            Email = Str(e, "email").Trim(), Telephone = Str(e, "telephone").Trim(), Url = Str(e, "url").Trim(),
            SiteWeb = Str(e, "siteWeb").Trim(), Resume = Str(e, "resume").Trim(),
            Experiences = Objects(e, "experiences").Select(x => new LinkedInExperience(Str(x, "poste"), Str(x, "entreprise"), Str(x, "periode"))).ToList(),
            Formations = Objects(e, "formations").Select(x => new LinkedInFormation(Str(x, "diplome"), Str(x, "etablissement"), Str(x, "periode"))).ToList(),
            Competences = e.TryGetProperty("competences", out var c) && c.ValueKind == JsonValueKind.Array
                ? c.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                    .Select(x => x.GetString()!.Trim()).Where(s => s.Length > 0).ToList()
                : [],
        };
    }

    /// <summary>
    /// Gives no entries when the property is absent or not an array, and skips non-object entries.
    /// </summary>
    private static IEnumerable<JsonElement> Objects(JsonElement e, string p) =>
        e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object)
            : [];
}
