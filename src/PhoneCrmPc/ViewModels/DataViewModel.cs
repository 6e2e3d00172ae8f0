using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.Core.Sync;
using PhoneCrmPc.Localization;

namespace PhoneCrmPc.ViewModels;

/// <summary>Puce d'étiquette : clé, libellé et couleur (ARGB stocké, opaque quand l'alpha manque).</summary>
public sealed class TagVm
{
    public string Key { get; }
    public string Label { get; }
    public Brush Brush { get; }

    public TagVm(TagDef d)
    {
        Key = d.Key;
        Label = d.Label;
        // The stored Color is read as 32-bit ARGB. For example, 0xFF336699 gives A=FF, R=33, G=66,
        // B=99.
        var argb = (uint)d.Color;
        var a = (byte)(argb >> 24);
        // An alpha of 0 is shown as fully opaque, so 0x00FF8800 draws like 0xFFFF8800 and a
        // transparent chip cannot be stored.
        var brush = new SolidColorBrush(Color.FromArgb(a == 0 ? (byte)255 : a, (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        // A frozen brush cannot change afterwards and can be shared by every row, and used from
        // any thread.
        brush.Freeze();
        Brush = brush;
    }
}

/// <summary>
/// Le tableau des contacts : lignes, recherche, filtres, édition en ligne et sélection pour
/// l'enrichissement. La fenêtre le recharge quand la synchro a appliqué des changements venus
/// d'ailleurs, sauf pendant une édition.
/// </summary>
public sealed partial class DataViewModel : ObservableObject
{
    private readonly Repository? _repo;
    private List<GridRowVm> _all = new();

    public ObservableCollection<GridRowVm> Rows { get; } = new();

    [ObservableProperty] private string _search = "";

    // Filters: each list starts with "any" (value ""), which lets every row through.
    [ObservableProperty] private List<BulkOption> _tagOptions = new();
    [ObservableProperty] private List<BulkOption> _cadenceOptions = new();
    [ObservableProperty] private List<BulkOption> _languageOptions = new();
    public List<BulkOption> MonthOptions { get; }
    public List<BulkOption> PipelineOptions { get; }
    public List<BulkOption> ArchivedOptions { get; }

    [ObservableProperty] private BulkOption? _tagFilter;
    [ObservableProperty] private BulkOption? _cadenceFilter;
    [ObservableProperty] private BulkOption? _monthFilter;
    [ObservableProperty] private BulkOption? _languageFilter;
    [ObservableProperty] private BulkOption? _pipelineFilter;
    [ObservableProperty] private BulkOption? _archivedFilter;

    public DataViewModel(Repository? repo)
    {
        _repo = repo;
        // The three fixed lists below start with this same "any" instance, and it is also their
        // initial filter.
        var any = Any();
        // GetCultureInfo throws for a name it does not know, so Current must be a valid culture
        // name.
        var culture = CultureInfo.GetCultureInfo(Loc.Instance.Current);
        // Month values are "1" to "12" in invariant form, the same text ApplyFilter builds from
        // BirthdayMonth. Only the shown names follow the UI culture.
        MonthOptions = [any, .. Enumerable.Range(1, 12)
            .Select(m => new BulkOption(culture.DateTimeFormat.GetMonthName(m), m.ToString(CultureInfo.InvariantCulture)))];
        PipelineOptions = [any, .. new[] { ("prospect", "pcDataPipeProspect"), ("talk", "pcDataPipeTalk"), ("client", "pcDataPipeClient"), ("lost", "pcDataPipeLost") }
            .Select(p => new BulkOption(Loc.Instance.T(p.Item2), p.Item1))];
        ArchivedOptions = [any, new BulkOption(Loc.Instance.T("pcDataFilterActive"), "no"), new BulkOption(Loc.Instance.T("pcDataFilterArchived"), "yes")];
        // The tag, cadence and language filters stay null until Reload has run with a repository.
        // Null is treated as "any" by ApplyFilter.
        MonthFilter = PipelineFilter = ArchivedFilter = any;
        Reload();
    }

    private static BulkOption Any() => new(Loc.Instance.T("pcDataFilterAny"), "");

    /// <summary>Set by the grid while a cell is being edited; a sync then leaves the rows as they are.</summary>
    public bool IsEditing { get; set; }

    public void Reload()
    {
        if (_repo == null) return;
        // When several defs share a key, the first one is kept. Without the GroupBy, ToDictionary
        // would throw on the duplicate key.
        var defs = _repo.GetTagDefs().GroupBy(d => d.Key).ToDictionary(g => g.Key, g => g.First());
        _all = _repo.GetGridRows().Select(r => new GridRowVm(_repo, r, defs)).ToList();

        // The option lists follow the data; a chosen filter stays chosen (options compare by value).
        var any = Any();
        TagOptions = [any, .. defs.Values.OrderBy(d => d.Label).Select(d => new BulkOption(d.Label, d.Key))];
        // CadenceKey always yields invariant integer text, so int.Parse cannot fail here. The sort
        // is numeric, so "7" comes before "14", which plain string order would reverse.
        CadenceOptions = [any, .. _all.GroupBy(CadenceKey).OrderBy(g => int.Parse(g.Key, CultureInfo.InvariantCulture))
            .Select(g => new BulkOption(g.First().CadenceLabel, g.Key))];
        // Languages keep the order in which rows first show them. Each option's label comes from
        // the first row holding that code.
        LanguageOptions = [any, .. _all.Where(r => r.HasLanguage).GroupBy(r => r.Language!)
            .Select(g => new BulkOption(g.First().LanguageLabel, g.Key))];
        // Record equality compares both Label and Value. A tag whose label changed therefore no
        // longer matches and the filter falls back to "any". A null filter also falls back to
        // "any".
        TagFilter = TagOptions.Contains(TagFilter!) ? TagFilter : any;
        CadenceFilter = CadenceOptions.Contains(CadenceFilter!) ? CadenceFilter : any;
        LanguageFilter = LanguageOptions.Contains(LanguageFilter!) ? LanguageFilter : any;
        ApplyFilter();
    }

    /// <summary>
    /// Every row without a cadence (null, 0 or negative) gets key "0", so "none" is a single
    /// option.
    /// </summary>
    private static string CadenceKey(GridRowVm r) => r.HasCadence ? r.KeepDays!.Value.ToString(CultureInfo.InvariantCulture) : "0";

    partial void OnSearchChanged(string value) => ApplyFilter();
    partial void OnTagFilterChanged(BulkOption? value) => ApplyFilter();
    partial void OnCadenceFilterChanged(BulkOption? value) => ApplyFilter();
    partial void OnMonthFilterChanged(BulkOption? value) => ApplyFilter();
    partial void OnLanguageFilterChanged(BulkOption? value) => ApplyFilter();
    partial void OnPipelineFilterChanged(BulkOption? value) => ApplyFilter();
    partial void OnArchivedFilterChanged(BulkOption? value) => ApplyFilter();

    private void ApplyFilter()
    {
        // The search text is trimmed here, so a query of spaces only applies no search at all.
        var q = Search.Trim();
        // Rows is emptied and refilled on every change, and the grid rebuilds from that reset.
        Rows.Clear();
        foreach (var r in _all)
        {
            if (q.Length > 0 && !r.Matches(q)) continue;
            if (Set(TagFilter) is { } tag && !r.TagKeys.Contains(tag)) continue;
            if (Set(CadenceFilter) is { } cadence && CadenceKey(r) != cadence) continue;
            // A row with no known birthday month has 0, so it never matches any month from "1" to
            // "12".
            if (Set(MonthFilter) is { } month && r.BirthdayMonth.ToString(CultureInfo.InvariantCulture) != month) continue;
            if (Set(LanguageFilter) is { } language && r.Language != language) continue;
            if (Set(PipelineFilter) is { } pipeline && r.Pipeline != pipeline) continue;
            // "no" keeps active rows and "yes" keeps archived rows.
            if (Set(ArchivedFilter) is { } archived && r.Archived != (archived == "yes")) continue;
            Rows.Add(r);
        }

        // A null option or an empty value means the filter is off.
        static string? Set(BulkOption? o) => string.IsNullOrEmpty(o?.Value) ? null : o.Value;
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // FirstOrDefault is used because these three lists are empty before Reload, and the null
        // it returns means no filter. The fixed lists always have "any" at index 0.
        TagFilter = TagOptions.FirstOrDefault();
        CadenceFilter = CadenceOptions.FirstOrDefault();
        MonthFilter = MonthOptions[0];
        LanguageFilter = LanguageOptions.FirstOrDefault();
        PipelineFilter = PipelineOptions[0];
        ArchivedFilter = ArchivedOptions[0];
    }

    /// <summary>Writes an inline edit (company, email, job_title, address) and keeps the row in step.</summary>
    public void SaveField(GridRowVm row, string field, string value)
    {
        if (_repo == null) return;
        // The repository is written first. If that call throws, the row keeps its old value. Field
        // names outside the four cases are still written but leave the row as it is.
        _repo.SetContactField(row.Id, field, value);
        switch (field)
        {
            case "company": row.Company = value; break;
            case "email": row.Email = value; break;
            case "job_title": row.JobTitle = value; break;
            case "address": row.Address = value; break;
        }
    }

    /// <summary>The ticked rows on screen, as contacts to enrich (shown by name, else company).</summary>
    public List<BatchContact> SelectedForEnrichment() =>
        Rows.Where(r => r.IsSelected)
            .Select(r => new BatchContact(r.Id, string.IsNullOrWhiteSpace(r.Name) ? r.Company ?? "" : r.Name,
                new EnrichInput(r.Name, r.Company ?? "", r.Number ?? "", r.Email ?? "", r.JobTitle ?? "")))
            .ToList();
}
