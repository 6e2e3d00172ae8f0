using PhoneCrmPc.Core;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.Core.Sync;
using PhoneCrmPc.ViewModels;

namespace PhoneCrmPc;

/// <summary>
/// Enrichissement en masse : chaque contact passe par le serveur, les suggestions assez sûres
/// (réglage EnrichmentMinConfidence) sont posées tout de suite, les autres vont en Revue.
/// Called on the UI thread: the awaits come back to it, so the queue and its listeners stay there.
/// </summary>
public static class EnrichmentRunner
{
    public static async Task RunAsync(List<BatchContact> batch, Repository repo, string serverUrl, string secret)
    {
        // The whole batch counts as in flight from the start, so the cockpit does not pick the
        // same contacts again while the run goes on.
        foreach (var c in batch) ReviewQueue.Instance.MarkInFlight(c.Id, true);
        ReviewQueue.Instance.RaiseChanged();
        foreach (var c in batch)
        {
            // One contact failing (network, subscription…) does not stop the others.
            try { await EnrichOneAsync(c, repo, serverUrl, secret); }
            catch { }
        }
    }

    /// <summary>Enriches one contact; returns how many suggestions were applied and how many
    /// were queued for Review.</summary>
    public static async Task<(int Applied, int Queued)> EnrichOneAsync(BatchContact contact, Repository repo,
        string serverUrl, string secret, CancellationToken ct = default)
    {
        ReviewQueue.Instance.MarkInFlight(contact.Id, true);
        try
        {
            var result = await new EnrichmentClient(serverUrl, secret).EnrichAsync(contact.Input, null, ct);
            var min = SettingsService.Load().EnrichmentMinConfidence;
            var applied = 0;
            var queued = new List<SuggestionVm>();
            foreach (var s in result.Suggestions)
            {
                var vm = new SuggestionVm(s);
                if (s.Confidence >= min) { Apply(repo, contact.Id, vm); applied++; }
                else queued.Add(vm);
            }
            if (queued.Count > 0) ReviewQueue.Instance.AddEntry(new ReviewEntry(contact.Id, contact.Display, queued));
            return (applied, queued.Count);
        }
        finally
        {
            ReviewQueue.Instance.MarkInFlight(contact.Id, false);
            ReviewQueue.Instance.RaiseChanged();
        }
    }

    /// <summary>
    /// The one rule for writing a suggestion onto a contact (confident at once, or accepted in
    /// Review): job title and address set the field, a link becomes a link of the kind its host
    /// names, anything else a fact under the suggestion's label.
    /// </summary>
    public static void Apply(Repository repo, string contactId, SuggestionVm s)
    {
        switch (s.Target)
        {
            case "job_title":
            case "address":
                repo.SetContactField(contactId, s.Target, s.Value);
                break;
            case "link":
                repo.AddLink(contactId, LinkKind(s.Value, "website"), s.Value);
                break;
            default:
                repo.AddFact(contactId, s.Label, s.Value);
                break;
        }
    }

    /// <summary>The link kind (as LinkRow.LabelFor knows them) named by a URL's host, else the fallback.</summary>
    public static string LinkKind(string url, string fallback)
    {
        var u = url.Trim();
        if (!u.Contains("://")) u = "https://" + u;
        if (!Uri.TryCreate(u, UriKind.Absolute, out var uri)) return fallback;
        var host = uri.Host.ToLowerInvariant();
        if (host.StartsWith("www.")) host = host[4..];
        bool Is(string domain) => host == domain || host.EndsWith("." + domain);
        if (Is("linkedin.com")) return "linkedin";
        if (Is("instagram.com")) return "instagram";
        if (Is("facebook.com") || Is("fb.com")) return "facebook";
        if (Is("x.com") || Is("twitter.com")) return "x";
        if (Is("wa.me") || Is("whatsapp.com")) return "whatsapp";
        if (Is("t.me") || Is("telegram.org") || Is("telegram.me")) return "telegram";
        if (Is("signal.me") || Is("signal.org")) return "signal";
        return fallback;
    }
}
