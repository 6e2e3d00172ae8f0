namespace PhoneCrmPc.Core.Sync;

using System.Text.Json;

/// <summary>
/// État abonnement courant + détection `402 SUBSCRIPTION_EXPIRED`.
/// </summary>
public static class Subscription
{
    public static AccountStatus? Status { get; private set; }
    public static bool Expired { get; private set; }
    public static event Action? Changed;

    /// <summary>Restaure depuis le cache local au démarrage ; `expired` est repris tel quel,
    /// pas recalculé.</summary>
    public static void Restore(AccountStatus? status, bool expired) { Status = status; Expired = expired; }

    public static void SetStatus(AccountStatus status)
    {
        Status = status;
        // Only the exact lowercase phase "expired" sets the flag; "grace" and any other value
        // clear it.
        Expired = string.Equals(status.Phase, "expired", StringComparison.Ordinal);
        Changed?.Invoke();
    }

    /// <summary>Examine une réponse HTTP du serveur. Retourne true si c'est un blocage
    /// d'abonnement (et marque l'état en conséquence).</summary>
    public static bool NoteResponse(int statusCode, string? body)
    {
        // Any success proves access is working again, so a previously set expired flag is cleared.
        if (statusCode is >= 200 and < 300)
        {
            if (Expired) { Expired = false; Changed?.Invoke(); }
            return false;
        }
        // Other errors leave the flag untouched; only a 402 whose body carries the expected code
        // counts as a subscription block.
        if (statusCode != 402 || !IsExpiredBody(body)) return false;
        // Changed fires only on a real transition, not on every repeated refusal.
        if (!Expired) { Expired = true; Changed?.Invoke(); }
        return true;
    }

    /// <summary>Ce que la bannière affiche. Level=none si tout va bien.</summary>
    public static (SubscriptionBannerLevel Level, int Days) Banner(DateTimeOffset? now = null)
    {
        // The server-reported block outranks the dates, even if the cached status still shows time
        // left.
        if (Expired) return (SubscriptionBannerLevel.Expired, 0);
        if (Status is null) return (SubscriptionBannerLevel.None, 0);
        return Status.BannerAt(now ?? DateTimeOffset.Now);
    }

    private static bool IsExpiredBody(string? body)
    {
        if (string.IsNullOrEmpty(body)) return false;
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("code", out var c)
                   && c.ValueKind == JsonValueKind.String
                   && c.GetString() == "SUBSCRIPTION_EXPIRED";
        }
        catch { return false; }
    }

    /// <summary>
    /// Does not raise Changed.
    /// </summary>
    public static void Reset() { Status = null; Expired = false; }
}
