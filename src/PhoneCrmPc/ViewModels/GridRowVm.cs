using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhoneCrmPc.Core;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.Localization;

namespace PhoneCrmPc.ViewModels;

/// <summary>
/// Ligne du tableau des contacts. Porte les données d'affichage du tableau
/// ainsi que l'état et les commandes de la fiche déroulée (notes, etc.). La fiche
/// et ses notes ne sont chargées qu'à la première ouverture, pour ne pas pénaliser
/// le rendu des centaines de lignes.
/// </summary>
public sealed partial class GridRowVm : ObservableObject
{
    private readonly Repository _repo;
    private readonly string _haystack;
    private bool _notesLoaded;

    // ----- Données d'affichage du tableau -----
    public string Id { get; }
    public string Uuid { get; }
    public string Name { get; }
    public long AvatarColor { get; }
    public string? Company { get; set; }
    public string? Number { get; }
    public string? Email { get; set; }
    public string? BirthdayDisplay { get; }
    public string CadenceLabel { get; }
    public string? JobTitle { get; set; }
    public string? Address { get; set; }
    public int NotesCount { get; }
    /// <summary>Puces d'étiquettes du tableau (projection calculée au chargement).</summary>
    public List<TagVm> TagChips { get; }

    // Contrôles de visibilité de la ligne d'info (fixes au chargement)
    public bool HasEmail => !string.IsNullOrWhiteSpace(Email);
    public bool HasCadence { get; }
    public int BirthdayMonth { get; }

    /// <summary>Clés d'étiquettes de la ligne (filtre du tableau).</summary>
    public IReadOnlyList<string> TagKeys { get; }

    /// <summary>Rappel de cadence en jours (filtre « rappel »).</summary>
    public int? KeepDays { get; }

    /// <summary>Métadonnées CRM — filtres et tri.</summary>
    public string? Language { get; }

    public bool HasLanguage => !string.IsNullOrWhiteSpace(Language);
    public string LanguageLabel => Language switch
    {
        "fr" => "Français",
        "en" => "English",
        "es" => "Español",
        "pt" => "Português",
        "de" => "Deutsch",
        "it" => "Italiano",
        "" or null => "—",
        var x => x!
    };

    /// <summary>Étape pipeline brute (clé).</summary>
    public string? Pipeline { get; }
    public bool HasPipeline => Pipeline != null;

    /// <summary>Libellé de l'étape pipeline (localisé) + ancienneté (j) depuis PipelineSince.</summary>
    public string PipelineLabel
    {
        get
        {
            if (Pipeline == null) return "—";
            // An unknown stage key falls back to the prospect label, while HasPipeline stays true
            // for any non-null key.
            var key = Pipeline switch
            {
                "prospect" => "pcDataPipeProspect",
                "talk" => "pcDataPipeTalk",
                "client" => "pcDataPipeClient",
                "lost" => "pcDataPipeLost",
                _ => "pcDataPipeProspect"
            };
            var label = Loc.Instance.T(key);
            if (PipelineSince is { } since && since > 0)
            {
                // Age in whole days since PipelineSince, a Unix time in milliseconds (86 400 000
                // ms per day); integer division truncates, so 36 hours gives 1.
                var days = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - since) / 86_400_000L;
                // Under one full day the label has no age suffix; a PipelineSince in the future
                // gives a negative count and is shown the same way.
                if (days >= 1)
                    return $"{label} · {days} j";
            }
            return label;
        }
    }

    public long? PipelineSince { get; }
    public bool Archived { get; }
    public string? AddressForm { get; }

    /// <summary>Mois de naissance (1–12), lu depuis le champ interne <c>birthday</c> (--MM-DD ou YYYY-…).</summary>
    private static int ParseMonth(string? iso)
    {
        if (string.IsNullOrEmpty(iso)) return 0;
        // "--05-14" reads "05" from index 2; "1990-05-14" reads "05" from index 5. Shorter or
        // unparsable input gives 0, which means no month.
        var m = iso.StartsWith("--") ? iso.Substring(2, 2) : (iso.Length >= 7 ? iso.Substring(5, 2) : "");
        return int.TryParse(m, out var v) ? v : 0;
    }

    // ----- Navigation & notes -----
    public ObservableCollection<NoteItem> Notes { get; } = new();

    [ObservableProperty] private string _newNote = "";
    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _isSelected;

    public GridRowVm(Repository repo, GridContactRow r, Dictionary<string, TagDef> defs)
    {
        _repo = repo;
        Id = r.Id;
        Uuid = r.Uuid;
        Name = r.Name;
        AvatarColor = r.AvatarColor;
        Company = r.Company;
        Number = r.Number;
        Email = r.Email;
        BirthdayDisplay = DateField.Format(r.Birthday);
        CadenceLabel = Cadence(r.KeepInTouchDays);
        JobTitle = r.JobTitle;
        Address = r.Address;
        NotesCount = r.NotesCount;
        // Seules les étiquettes définies deviennent des puces.
        TagChips = r.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Where(defs.ContainsKey).Select(k => new TagVm(defs[k])).ToList();
        TagKeys = TagChips.Select(t => t.Key).ToList();
        // A cadence of 0 or null counts as none, matching the Cadence label for those values.
        HasCadence = r.KeepInTouchDays is { } kd && kd > 0;
        BirthdayMonth = ParseMonth(r.Birthday);
        KeepDays = r.KeepInTouchDays;
        Language = r.Language;
        Pipeline = r.Pipeline;
        PipelineSince = r.PipelineSince;
        Archived = r.Archived;
        AddressForm = r.AddressForm;
        // Search text is fixed at construction, so later edits to Company, Email or JobTitle
        // through their setters do not change what Matches finds.
        _haystack = string.Join(' ', r.Name, r.Company, r.Number, r.Email, r.JobTitle).ToLowerInvariant();
    }

    /// <summary>Filtre de recherche : vrai si la ligne correspond à la requête.</summary>
    public bool Matches(string q) => _haystack.Contains(q.ToLowerInvariant());

    /// <summary>Déplie/replie la fiche et charge les notes à la première ouverture.</summary>
    [RelayCommand]
    private void ToggleExpand() => IsExpanded = !IsExpanded;

    [RelayCommand]
    private void AddNote()
    {
        // Whitespace-only input is ignored; the stored note is trimmed and the input box is
        // cleared only after a save.
        if (string.IsNullOrWhiteSpace(NewNote)) return;
        Notes.Insert(0, _repo.AddNote(Id, NewNote.Trim()));
        NewNote = "";
    }

    /// <summary>
    /// Notes load once, on the first expansion; collapsing and reopening reuses the list, and notes
    /// added meanwhile are inserted at the top.
    /// </summary>
    partial void OnIsExpandedChanged(bool value)
    {
        if (value && !_notesLoaded)
        {
            // The flag is set before fetching, so a repeated expansion cannot append the same
            // notes twice.
            _notesLoaded = true;
            foreach (var n in _repo.GetNotes(Id)) Notes.Add(n);
        }
    }

    private static string Cadence(int? d) => d switch
    {
        null or 0 => Loc.Instance.T("pcDataCadenceNone"),
        7 => Loc.Instance.T("pcDataCadenceWeekly"),
        14 => Loc.Instance.T("pcDataCadenceBiweekly"),
        30 => Loc.Instance.T("pcDataCadenceMonthly"),
        90 => Loc.Instance.T("pcDataCadenceQuarterly"),
        _ => Loc.Instance.T("pcDataCadenceDays", new Dictionary<string, object?> { ["count"] = d })
    };
}

/// <summary>Option d'un sélecteur : libellé affiché et valeur.</summary>
public sealed record BulkOption(string Label, string Value);
