/*
 * Talks to the account and billing endpoints and turns their JSON into usage objects. The status
 * and usage calls send GETs, while the checkout and adopt calls send POSTs and read one property
 * from the reply. Every call returns null on a non-success status. AccountUsage.FromJson parses
 * leniently: missing or wrongly typed values fall back to defaults, and JSON that cannot be read
 * gives null.
 */
using System.Net.Http;
using System.Text.Json;

namespace PhoneCrmPc.Core.Sync;

public sealed class AccountsClient : ApiClientBase
{
    public AccountsClient(string baseUrl, string secret, HttpClient? http = null)
        : base(baseUrl, secret, http) { }

    /// <summary>
    /// Passes the current local time to AccountStatus.FromJson along with the response body.
    /// </summary>
    public async Task<AccountStatus?> StatusAsync(CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Get, "/api/accounts/status");
        using var res = await Http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode) return null;
        return AccountStatus.FromJson(await res.Content.ReadAsStringAsync(ct), DateTimeOffset.Now);
    }

    /// <summary>
    /// A null result can mean a failed request or a body that FromJson could not read.
    /// </summary>
    public async Task<AccountUsage?> UsageAsync(CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Get, "/api/accounts/usage");
        using var res = await Http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode) return null;
        return AccountUsage.FromJson(await res.Content.ReadAsStringAsync(ct));
    }

    /// Checkout for a number of years; returns the payment page URL or null.
    public Task<string?> CheckoutAsync(int years, CancellationToken ct = default)
        => CheckoutBodyAsync(new { years }, ct);

    /// Upgrade / pack checkout by product name; returns the payment page URL or null.
    public Task<string?> CheckoutAsync(string product, CancellationToken ct = default)
        => CheckoutBodyAsync(new { product }, ct);

    /// <summary>
    /// Both checkout overloads go through this method and differ only in the body object they pass,
    /// { years } or { product }. It returns null when the request fails or the reply has no "url".
    /// </summary>
    private async Task<string?> CheckoutBodyAsync(object body, CancellationToken ct)
    {
        using var req = JsonPost("/api/billing/checkout", body);
        using var res = await Http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        return doc.RootElement.TryGetProperty("url", out var u) ? u.GetString() : null;
    }

    /// Cross-device hand-off: the phone's device gains THIS PC's account. Returns
    /// the account token to apply locally, null on failure.
    public async Task<string?> AdoptAsync(string deviceId, CancellationToken ct = default)
    {
        // The platform is always sent as "windows", next to the phone's device id.
        using var req = JsonPost("/api/accounts/adopt", new { deviceId, platform = "windows" });
        using var res = await Http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        return doc.RootElement.TryGetProperty("accountToken", out var t) ? t.GetString() : null;
    }
}

/// Limits of the account's plan, shown against the counts in AccountUsage.
/// Absent (null) means unlimited.
public sealed class AccountQuotas
{
    /// <summary>
    /// When the "quotas" object is present, any key missing from it reads as 0. When the object
    /// itself is absent, Quotas is null instead.
    /// </summary>
    public int Devices { get; init; }
    public long StorageBytes { get; init; }
    public int WatchEntities { get; init; }
    public int EnrichPerMonth { get; init; }
    public int MeetingsMinutesPerMonth { get; init; }
}

/// One paid line of the account page (GET /api/accounts/usage).
public sealed class AccountPayment
{
    /// Server instant converted to LOCAL time; null when missing / unparseable.
    public DateTimeOffset? At { get; init; }
    /// <summary>
    /// The amount is an integer count of hundredths, so 1250 stands for 12.50.
    /// </summary>
    public int AmountCents { get; init; }
    public string Product { get; init; } = "";
    /// Server-computed readable line — shown as-is.
    public string Label { get; init; } = "";
}

/// Tier + consumption of the account (GET /api/accounts/usage), plus the paid lines.
public sealed class AccountUsage
{
    /// <summary>
    /// Used when the server omits the tier or sends it as something other than a string.
    /// </summary>
    public string Tier { get; init; } = "essentiel"; // essentiel | pro
    /// Meetings add-on — gate for meeting capture when the tier itself isn't Pro.
    /// Absent = false.
    public bool MeetingsAddon { get; init; }
    public string Plan { get; init; } = "standard";  // standard | cots | internal
    public AccountQuotas? Quotas { get; init; }
    /// Complimentary account (server plan "internal") — the ∞ treatment.
    public bool Unlimited => Quotas is null || string.Equals(Plan, "internal", StringComparison.Ordinal);
    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "Pro" does not count as pro.
    /// </summary>
    public bool IsPro => string.Equals(Tier, "pro", StringComparison.Ordinal);
    /// Réunions automatisées ride along with Pro or the add-on.
    public bool MeetingsIncluded => IsPro || MeetingsAddon;
    /// <summary>
    /// These counts come from the "usage" object and are 0 when it or a key is absent.
    /// </summary>
    public int Devices { get; init; }
    public long StorageBytes { get; init; }
    public int WatchEntities { get; init; }
    public int EnrichThisMonth { get; init; }
    public int MeetingsMinutesThisMonth { get; init; }
    public IReadOnlyList<AccountPayment> Payments { get; init; } = [];

    public static AccountUsage? FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // If the root is not an object, TryGetProperty throws, and the catch below turns that
            // into null, as it does for malformed JSON.
            var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            AccountQuotas? quotas = null;
            if (root.TryGetProperty("quotas", out var q) && q.ValueKind == JsonValueKind.Object)
                quotas = new AccountQuotas
                {
                    Devices = (int)Num(q, "devices"),
                    StorageBytes = (long)Num(q, "storageBytes"),
                    WatchEntities = (int)Num(q, "watchEntities"),
                    EnrichPerMonth = (int)Num(q, "enrichPerMonth"),
                    MeetingsMinutesPerMonth = (int)Num(q, "meetingsMinutesPerMonth"),
                };
            // Without "usage", u is the default element (Undefined). The helpers check for Object
            // first, so they return defaults instead of throwing.
            var u = root.TryGetProperty("usage", out var uu) && uu.ValueKind == JsonValueKind.Object ? uu : default;
            var payments = new List<AccountPayment>();
            if (root.TryGetProperty("payments", out var ps) && ps.ValueKind == JsonValueKind.Array)
                foreach (var p in ps.EnumerateArray())
                {
                    // Array entries that are not objects are skipped, so other entries are still
                    // read.
                    if (p.ValueKind != JsonValueKind.Object) continue;
                    // An empty or unparseable "at" gives a null At. Parsed instants are converted
                    // to local time.
                    payments.Add(new AccountPayment
                    {
                        At = Str(p, "at") is { Length: > 0 } at && DateTimeOffset.TryParse(at, out var d)
                            ? d.ToLocalTime() : null,
                        AmountCents = (int)Num(p, "amountCents"),
                        Product = Str(p, "product") ?? "",
                        Label = Str(p, "label") ?? "",
                    });
                }
            // Tier and Plan fall back to "essentiel" and "standard" when absent or not a string.
            return new AccountUsage
            {
                Tier = Str(root, "tier") ?? "essentiel",
                MeetingsAddon = Bool(root, "meetingsAddon"),
                Plan = Str(root, "plan") ?? "standard",
                Quotas = quotas,
                Devices = (int)Num(u, "devices"),
                StorageBytes = (long)Num(u, "storageBytes"),
                WatchEntities = (int)Num(u, "watchEntities"),
                EnrichThisMonth = (int)Num(u, "enrichThisMonth"),
                MeetingsMinutesThisMonth = (int)Num(u, "meetingsMinutesThisMonth"),
                Payments = payments,
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns null for a missing property or one that is not a string, such as a number.
    /// </summary>
    private static string? Str(JsonElement e, string p)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Returns 0 for a missing or non-numeric property. Callers cast the double, which truncates
    /// it, so 3.7 becomes 3.
    /// </summary>
    private static double Num(JsonElement e, string p)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble() : 0;

    /// <summary>
    /// Only a JSON true gives true; false, "true", 1 or a missing key give false.
    /// </summary>
    private static bool Bool(JsonElement e, string p)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.True;
}
