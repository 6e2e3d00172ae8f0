/*
 * Holds a license status read from server or cache JSON and turns its dates into a banner level
 * with whole days remaining. FromJson reads each field leniently, and ToJson writes the same keys
 * back with round-trip "O" dates so a cached copy parses again. BannerAt checks the access end
 * first, then the grace end, and otherwise reports expired. A missing daysLeft means unlimited,
 * which suppresses any banner whatever the dates say.
 */
namespace PhoneCrmPc.Core.Sync;

using System.Text.Json;

/// <summary>
/// Statut de la licence — phase, échéances et niveau de bannière (jours entiers).
/// </summary>
public sealed class AccountStatus
{
    public const int WarnDays = 30;

    public string? Email { get; init; }
    /// <summary>« Plan » du compte, "standard" par défaut.</summary>
    public string Plan { get; init; } = "standard";
    public string Phase { get; init; } = "active";
    public DateTimeOffset? AccessUntil { get; init; }
    public DateTimeOffset? GraceUntil { get; init; }
    public int? DaysLeft { get; init; }
    public DateTimeOffset FetchedAt { get; init; }

    /// <summary>
    /// Decided by DaysLeft alone, so a status without daysLeft shows no banner even if AccessUntil
    /// has passed.
    /// </summary>
    public bool Unlimited => DaysLeft is null;

    /// <summary>Niveau de bannière et nombre de jours restants (arrondi au jour supérieur).</summary>
    public (SubscriptionBannerLevel Level, int Days) BannerAt(DateTimeOffset now)
    {
        if (Unlimited) return (SubscriptionBannerLevel.None, 0);
        // With WarnDays at 30, 45 days left gives (None, 45) and 10 days left gives (ExpiresSoon,
        // 10).
        if (AccessUntil is { } until0 && now < until0)
        {
            var d = DaysTo(until0, now);
            return d > AccountStatus.WarnDays
                ? (SubscriptionBannerLevel.None, d)
                : (SubscriptionBannerLevel.ExpiresSoon, d);
        }
        // Reached only when AccessUntil is missing or already past.
        if (GraceUntil is { } until1 && now < until1)
            return (SubscriptionBannerLevel.Grace, DaysTo(until1, now));
        return (SubscriptionBannerLevel.Expired, 0);
    }

    private static int DaysTo(DateTimeOffset until, DateTimeOffset now)
    {
        var mins = (until - now).TotalMinutes;
        // Any partial day counts as a full one: 25 hours is 1500 minutes, 1500/1440 ≈ 1.04,
        // rounded up to 2.
        return mins <= 0 ? 0 : (int)Math.Ceiling(mins / 1440);
    }

    /// <summary>Parse le JSON du statut de compte, dates converties en heure locale.
    /// Ne lève pas — retourne null si la réponse est inexploitable.</summary>
    public static AccountStatus? FromJson(string json, DateTimeOffset? fetchedAt = null)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // Malformed JSON, a non-object root, or a daysLeft that is not a whole number within
            // int range all throw here or below, and the catch turns that into null.
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // FetchedAt prefers the caller's argument, then the JSON value, then the current time.
            return new AccountStatus
            {
                Email = GetString(r, "email"),
                Plan = GetString(r, "plan") ?? "standard",
                Phase = GetString(r, "status") ?? "active",
                AccessUntil = GetDate(r, "accessUntil"),
                GraceUntil = GetDate(r, "graceUntil"),
                DaysLeft = GetInt(r, "daysLeft"),
                FetchedAt = fetchedAt ?? GetDate(r, "fetchedAt") ?? DateTimeOffset.Now,
            };
        }
        catch { return null; }
    }

    /// <summary>Sérialisation pour le cache local.</summary>
    public string ToJson() => JsonSerializer.Serialize(new
    {
        email = Email,
        plan = Plan,
        status = Phase,
        accessUntil = AccessUntil?.ToString("O"),
        graceUntil = GraceUntil?.ToString("O"),
        daysLeft = DaysLeft,
        fetchedAt = FetchedAt.ToString("O"),
    });

    private static string? GetString(JsonElement e, string p)
        => e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static int? GetInt(JsonElement e, string p)
        => e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;
    /// <summary>
    /// A date string that does not parse gives null rather than failing the whole status.
    /// </summary>
    private static DateTimeOffset? GetDate(JsonElement e, string p)
        => GetString(e, p) is { } s && DateTimeOffset.TryParse(s, out var dt) ? dt.ToLocalTime() : null;
}
