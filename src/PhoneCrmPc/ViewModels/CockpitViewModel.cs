/*
 * Backs the cockpit dashboard. Reload pulls the completeness ranking and duplicate groups from the
 * repository and derives the counters, up to eight resume rows and the batch-enrichment targets. A
 * subscription to the shared review queue keeps the suggestion count current between reloads.
 * LoadVeilleAsync separately fetches a news feed from the configured server. Detach must be called
 * when the view model is dropped, because the singleton queue holds its handler.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhoneCrmPc.Core;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.Core.Sync;
using PhoneCrmPc.Localization;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;

namespace PhoneCrmPc.ViewModels;

/// <summary>Ligne « reprendre » du cockpit — complétude + champs manquants localisés.</summary>
public sealed class ResumeRowVm
{
    public string Id { get; init; } = "";
    public string Uuid { get; init; } = "";
    public string Name { get; init; } = "";
    public string Company { get; init; } = "";
    public long AvatarColor { get; init; }
    public int Pct { get; init; }
    public string MissingText { get; init; } = "";
    public string PctText => $"{Pct} %";
    public bool HasCompany => !string.IsNullOrWhiteSpace(Company);
}

public sealed partial class CockpitViewModel : ObservableObject
{
    private readonly Repository _repo;
    [ObservableProperty] private int _suggestionsCount;
    [ObservableProperty] private int _incompleteCount;
    [ObservableProperty] private int _duplicatesCount;
    [ObservableProperty] private int _veilleCount;
    [ObservableProperty] private bool _veilleLoading;
    [ObservableProperty] private int _batchCount;
    [ObservableProperty] private bool _hasResume;
    [ObservableProperty] private bool _hasNews;
    /// <summary>
    /// BatchCount raises no notification for this property or for HasBatch, so Reload raises both
    /// by hand right after setting it.
    /// </summary>
    public string BatchLabel => BatchCount <= 0
        ? Loc.Instance.T("pcCockpitBatchNone")
        : Loc.Instance.T("pcCockpitBatch", new Dictionary<string, object> { ["count"] = BatchCount });
    public bool HasBatch => BatchCount > 0;

    /// <summary>
    /// Cached by Reload and reused by BatchTargets, so batch targets come from the ranking of the
    /// last reload.
    /// </summary>
    private List<CompletenessItem> _ranking = new();

    public ObservableCollection<ResumeRowVm> ToResume { get; } = new();
    public ObservableCollection<CockpitNewsVm> News { get; } = new();

    [ObservableProperty] private string _newsStatus = "";

    public CockpitViewModel(Repository repo)
    {
        _repo = repo;
        ReviewQueue.Instance.Changed += OnQueueChanged;
        Reload();
    }

    private void OnQueueChanged(object? sender, System.EventArgs e) => RefreshSuggestions();

    public void Detach() => ReviewQueue.Instance.Changed -= OnQueueChanged;

    public void Reload()
    {
        if (_repo == null) return;
        _ranking = _repo.GetCompletenessRanking();
        // Only contacts under 60 % count as incomplete here, whereas the resume list takes
        // anything below 100 % and the batch list anything below 80 %.
        IncompleteCount = _ranking.Count(x => x.Pct < 60);
        DuplicatesCount = _repo.FindDuplicateGroups().Count;
        RefreshSuggestions();

        ToResume.Clear();
        // Take keeps the first eight in ranking order; fully complete contacts never appear as
        // rows.
        foreach (var it in _ranking.Where(x => x.Pct < 100).Take(8))
        {
            ToResume.Add(new ResumeRowVm
            {
                Id = it.Id,
                Uuid = it.Uuid,
                Name = it.Name,
                Company = it.Company,
                AvatarColor = it.AvatarColor,
                Pct = it.Pct,
                MissingText = BuildMissing(it.Missing),
            });
        }
        HasResume = ToResume.Count > 0;
        BatchCount = BatchTargets().Count;
        OnPropertyChanged(nameof(BatchLabel));
        OnPropertyChanged(nameof(HasBatch));
    }

    private void RefreshSuggestions() => SuggestionsCount = ReviewQueue.Instance.PendingCount;

    /// <summary>Contacts les plus incomplets non déjà en file ni en vol — alimente l'assistant d'enrichissement en masse.</summary>
    public List<BatchContact> BatchTargets() =>
        _ranking.Where(x => x.Pct < 80 && !ReviewQueue.Instance.IsInFlight(x.Id) && !ReviewQueue.Instance.HasEntry(x.Id))
                .Take(5)
                .Select(x => new BatchContact(x.Id, string.IsNullOrWhiteSpace(x.Name) ? x.Company : x.Name,
                    new EnrichInput(x.Name, x.Company, x.Number, x.Email, x.JobTitle)))
                .ToList();

    public async Task LoadVeilleAsync()
    {
        var s = SettingsService.Load();
        // Without both a server URL and a secret, no request is made and the loading flag is never
        // set.
        if (string.IsNullOrWhiteSpace(s.ServerUrl) || string.IsNullOrWhiteSpace(s.SyncSecret)) return;
        VeilleLoading = true;
        try
        {
            var feed = await new VeilleClient(s.ServerUrl, s.SyncSecret).FetchFeedAsync();
            VeilleCount = feed.Count;
            News.Clear();
            // VeilleCount reflects the whole feed, while only the first six items are shown.
            foreach (var it in feed.Take(6)) News.Add(new CockpitNewsVm(it));
            HasNews = News.Count > 0;
        }
        catch
        {
            // Échec silencieux (pas de réseau = fonctionne local).
        }
        finally { VeilleLoading = false; }
    }

    private static string BuildMissing(IReadOnlyList<string> keys)
    {
        // An empty list yields an empty string. Otherwise each key is localized under the
        // pcCockpitField_ prefix, so keys email and phone become two labels joined by a comma
        // inside the pcCockpitMissing text.
        if (keys.Count == 0) return "";
        var fields = keys.Select(k => Loc.Instance.T("pcCockpitField_" + k));
        return Loc.Instance.T("pcCockpitMissing", new Dictionary<string, object> { ["fields"] = string.Join(", ", fields) });
    }
}

public sealed class CockpitNewsVm
{
    public VeilleFeedItem Item { get; }
    public string Title => Item.Title;
    public string EntityLine { get; }
    public CockpitNewsVm(VeilleFeedItem it)
    {
        Item = it;
        // Blank parts are dropped, so entity X, an empty source and date Y give "X · Y".
        EntityLine = string.Join(" · ", new[] { it.Entity, it.Source, it.Date }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }
}
