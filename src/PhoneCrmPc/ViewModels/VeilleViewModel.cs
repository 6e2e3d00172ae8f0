/*
 * Fetches a news feed from a sync server configured in saved settings, groups its items by entity
 * and flags as new any item whose URL is not in a locally persisted "seen" set. RefreshAsync
 * rebuilds Groups and NewCount from scratch on each call. SearchNow asks the server to run a
 * search and then refreshes. Delete and MarkAllRead adjust the groups and counters in place. The
 * seen set is loaded once at construction and written back to a JSON file only by MarkAllRead,
 * while IsLoading stops refreshes from overlapping.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PhoneCrmPc.Core;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.Core.Sync;
using PhoneCrmPc.Localization;

namespace PhoneCrmPc.ViewModels;

/// <summary>Veille info : fil d'actus depuis le Worker, regroupé par entité.</summary>
public sealed partial class VeilleViewModel : ObservableObject
{
    private readonly Repository _repo;
    /// <summary>
    /// URLs already seen on this PC. It is filled from disk in the constructor and grows only
    /// through MarkAllRead.
    /// </summary>
    private HashSet<string> _seen;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _searching;
    [ObservableProperty] private string _status = Loc.Instance.T("pcVeilleStatusReady");
    [ObservableProperty] private int _newCount;

    public ObservableCollection<VeilleGroupVm> Groups { get; } = new();
    /// <summary>
    /// This is computed, so every place that changes IsLoading or Groups raises its change
    /// notification by hand.
    /// </summary>
    public bool IsEmpty => !IsLoading && Groups.Count == 0;
    public bool HasNew => NewCount > 0;

    private static string SeenFile => Path.Combine(SettingsService.Dir, "news_seen.json");

    public VeilleViewModel(Repository repo)
    {
        _repo = repo;
        _seen = LoadSeen();
        // The first load is not awaited. RefreshAsync catches its own exceptions, so nothing
        // escapes from the constructor.
        _ = RefreshAsync();
    }

    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(IsEmpty));

    partial void OnNewCountChanged(int value) => OnPropertyChanged(nameof(HasNew));

    private static VeilleClient? Client()
    {
        // Settings are reread on every call, so a changed URL or secret is used without a restart.
        // A blank value gives null, which every action treats as "not configured".
        var settings = SettingsService.Load();
        if (string.IsNullOrWhiteSpace(settings.ServerUrl) || string.IsNullOrWhiteSpace(settings.SyncSecret)) return null;
        return new VeilleClient(settings.ServerUrl, settings.SyncSecret);
    }

    // ----------------------------------------------------------- Actions

    [RelayCommand]
    private async Task Refresh() => await RefreshAsync();

    [RelayCommand]
    private async Task SearchNow()
    {
        var client = Client();
        // Nothing starts while a search or a load is already running, so two calls cannot run the
        // server search twice.
        if (client is null || Searching || IsLoading) return;
        Searching = true;
        Status = Loc.Instance.T("pcVeilleStatusSearching");
        try
        {
            await client.RunAsync();
        }
        catch (Exception ex) { Status = Loc.Instance.T("pcVeilleStatusError", new Dictionary<string, object> { ["error"] = ex.Message }); }
        // The flag is reset after the catch, so a failed run still clears it. The refresh that
        // follows replaces any error status unless the refresh fails too.
        Searching = false;
        await RefreshAsync();   // la recherche manuelle renvoie le fil entier à jour
    }

    private async Task RefreshAsync()
    {
        // A call made during a load returns at once and does not queue a second refresh.
        if (IsLoading) return;
        var client = Client();
        // With no client the existing Groups stay as they are. IsEmpty is raised so the view can
        // update.
        if (client is null) { Status = Loc.Instance.T("veilleConfigureSync"); OnPropertyChanged(nameof(IsEmpty)); return; }

        IsLoading = true;
        Status = Loc.Instance.T("pcVeilleStatusLoading");
        try
        {
            var items = await client.FetchFeedAsync();
            // Clearing happens only after the fetch succeeds, so a failed fetch leaves the
            // previous list on screen.
            Groups.Clear();
            int newCount = 0;
            foreach (var grp in items.GroupBy(i => i.Entity))
            {
                // Items are grouped by Entity alone, and the group's kind is taken from its first
                // item.
                var g = new VeilleGroupVm(grp.Key, grp.First().EntityKind);
                foreach (var it in grp)
                {
                    // Freshness is keyed on URL, not Id. Example: a group with three items, one of
                    // them already seen, adds 2 to newCount and gets HasNew true.
                    bool fresh = !_seen.Contains(it.Url);
                    if (fresh) newCount++;
                    g.Items.Add(new VeilleItemVm(it, fresh));
                }
                g.HasNew = g.Items.Any(x => x.IsNew);
                Groups.Add(g);
            }
            NewCount = newCount;
            Status = Groups.Count == 0 ? Loc.Instance.T("veilleNoNews")
                : newCount > 0 ? Loc.Instance.T("pcVeilleStatusNewCount", new Dictionary<string, object> { ["count"] = newCount, ["total"] = Groups.Count })
                : Loc.Instance.T("pcVeilleStatusNothingNew", new Dictionary<string, object> { ["total"] = Groups.Count });
        }
        catch (Exception ex)
        {
            Status = Loc.Instance.T("pcVeilleStatusError", new Dictionary<string, object> { ["error"] = ex.Message });
        }
        finally { IsLoading = false; OnPropertyChanged(nameof(IsEmpty)); }
    }

    [RelayCommand]
    private async Task Delete(VeilleItemVm? item)
    {
        if (item is null) return;
        var client = Client();
        // A failed server delete is ignored, and the item is still removed locally.
        if (client is not null) { try { await client.DeleteItemAsync(item.Id); } catch { } }
        // A copy is iterated so the group can be removed from Groups inside the loop.
        foreach (var g in Groups.ToList())
        {
            if (!g.Items.Remove(item)) continue;
            // The guard keeps the counter from going below zero.
            if (item.IsNew && NewCount > 0) NewCount--;
            g.HasNew = g.Items.Any(x => x.IsNew);
            if (g.Items.Count == 0) Groups.Remove(g);
            break;
        }
        OnPropertyChanged(nameof(IsEmpty));
    }

    // Conserve une info dans la fiche de l'entité en cours (même fiche que le CRM web : veilleAttach).
    [RelayCommand]
    private void AddToNotes(VeilleItemVm? item)
    {
        if (item is null || _repo is null) return;
        var note = VeilleAttach.BuildNote(item.Title, item.Source, item.Date, item.Url);
        var result = VeilleAttach.AddToContacts(_repo, item.Entity, item.EntityKind, note,
            System.Windows.Application.Current?.MainWindow);
        if (!string.IsNullOrEmpty(result)) Status = result;
    }

    [RelayCommand]
    private void MarkAllRead()
    {
        foreach (var g in Groups)
        {
            // A URL is recorded as seen only for items currently displayed.
            foreach (var it in g.Items) { _seen.Add(it.Url); it.IsNew = false; }
            g.HasNew = false;
        }
        NewCount = 0;
        // This is the only call that persists the seen set.
        SaveSeen();
    }

    // --------------------------------------------------- Persistance "vu"

    private static HashSet<string> LoadSeen()
    {
        // A missing, unreadable or malformed file gives an empty set, so every item then shows as
        // new.
        try { if (File.Exists(SeenFile)) return System.Text.Json.JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(SeenFile)) ?? new(); } catch { }
        return new HashSet<string>();
    }

    private void SaveSeen()
    {
        try
        {
            Directory.CreateDirectory(SettingsService.Dir);
            File.WriteAllText(SeenFile, System.Text.Json.JsonSerializer.Serialize(_seen));
        }
        catch { }
    }
}

/// <summary>Un bloc entité (personne ou société) regroupant ses articles.</summary>
public sealed partial class VeilleGroupVm : ObservableObject
{
    public string Entity { get; }
    public string EntityKind { get; }
    /// <summary>
    /// The value must be exactly "person". Any other kind counts as not a person.
    /// </summary>
    public bool IsPerson => EntityKind == "person";
    public ObservableCollection<VeilleItemVm> Items { get; } = new();
    [ObservableProperty] private bool _hasNew;

    public VeilleGroupVm(string entity, string entityKind) { Entity = entity; EntityKind = entityKind; }
}

/// <summary>Un article de la veille. <c>IsNew</c> = pas encore vu sur ce PC (point bleu).</summary>
public sealed partial class VeilleItemVm : ObservableObject
{
    [ObservableProperty] private bool _isNew;

    public int Id { get; }
    public string Title { get; }
    public string Url { get; }
    public string Source { get; }
    public string Date { get; }
    public string Entity { get; }
    public string EntityKind { get; }
    /// <summary>
    /// Blank parts are skipped, so there is no leftover separator. With both values present the
    /// result is "Date · Source", and with a blank Date it is only Source.
    /// </summary>
    public string Meta => string.Join(" · ", new[] { Date, Source }.Where(s => !string.IsNullOrWhiteSpace(s)));

    public VeilleItemVm(VeilleFeedItem it, bool isNew)
    {
        Id = it.Id; Title = it.Title; Url = it.Url; Source = it.Source;
        Date = it.Date; Entity = it.Entity; EntityKind = it.EntityKind;
        // The field is assigned directly, so no change notification fires during construction.
        _isNew = isNew;
    }
}
