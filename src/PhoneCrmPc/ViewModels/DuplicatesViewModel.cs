/*
 * Loads the duplicate groups found by the repository, with one DupeGroupVm per group. Each group
 * reads every member's full contact detail once, when it is built. Choosing a primary contact
 * rebuilds the choices for conflicting fields from those details. After the user confirms, the
 * other members are merged into the primary, each chosen field value is written onto it, and the
 * group leaves the list.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.Localization;

namespace PhoneCrmPc.ViewModels;

/// <summary>
/// Un groupe de doublons (<see cref="Repository.FindDuplicateGroups"/>).
/// L'utilisateur désigne la fiche retenue, tranche les champs en conflit, puis fusionne.
/// </summary>
public sealed partial class DupeGroupVm : ObservableObject
{
    /// <summary>
    /// Each key is the one passed to SetContactField when merging. A null birthday reads as empty,
    /// so it never counts as a value.
    /// </summary>
    private static readonly (string key, Func<ContactDetail, string> read)[] FieldDefs =
    {
        ("name",      d => d.Name),
        ("company",   d => d.Company),
        ("job_title", d => d.JobTitle),
        ("email",     d => d.Email),
        ("address",   d => d.Address),
        ("birthday",  d => d.Birthday ?? ""),
        ("bio",       d => d.Bio),
    };

    private readonly List<ContactDetail> _details;

    public DupeGroupVm(IReadOnlyList<DuplicateContact> members, Repository repo)
    {
        foreach (var m in members) Members.Add(new DupeMemberVm(m));
        // Members whose detail comes back null are dropped, so the field choices consider only the
        // contacts that resolved.
        _details = members.Select(m => repo.GetContactDetail(m.Id)).Where(d => d != null).Select(d => d!).ToList();
        // This assignment fires OnSelectedPrimaryChanged, which builds the first set of choices.
        // It must come after _details is filled, or no choices would appear.
        SelectedPrimary = Members.FirstOrDefault();
        Title = Loc.Instance.T("pcDupGroupTitle", new Dictionary<string, object?> { ["count"] = members.Count });
    }

    [ObservableProperty]
    private DupeMemberVm? _selectedPrimary;

    public string Title { get; }
    public bool HasChoices => FieldChoices.Count > 0;
    public ObservableCollection<DupeMemberVm> Members { get; } = new();
    public ObservableCollection<FieldChoiceVm> FieldChoices { get; } = new();

    partial void OnSelectedPrimaryChanged(DupeMemberVm? value) => RebuildChoices();

    private void RebuildChoices()
    {
        FieldChoices.Clear();
        var primary = _details.FirstOrDefault(d => d.Id == SelectedPrimary?.Id);

        foreach (var (key, read) in FieldDefs)
        {
            var distinctVals = _details.Select(d => read(d).Trim())
                .Where(v => v.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A field is offered only when at least two non-empty values differ, ignoring case.
            // For example, "Acme" and "ACME " collapse to one value, so no choice appears.
            if (distinctVals.Count < 2) continue;

            var primaryVal = primary != null ? read(primary).Trim() : "";
            // Sorting descending on a bool puts the primary's own value first. Ties keep the
            // member order.
            var ordered = distinctVals.OrderByDescending(v => string.Equals(v, primaryVal, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // When the primary has no value for this field, the first distinct value from another
            // member is preselected.
            var selected = primaryVal.Length > 0 ? primaryVal : ordered[0];

            FieldChoices.Add(new FieldChoiceVm(key, LabelFor(key), ordered, selected));
        }
        // HasChoices is computed from the collection, so it needs an explicit change notification.
        OnPropertyChanged(nameof(HasChoices));
    }

    private static string LabelFor(string key) => key switch
    {
        "name" => Loc.Instance.T("pcDupFieldName"),
        "company" => Loc.Instance.T("pcCockpitField_company"),
        "job_title" => Loc.Instance.T("pcCockpitField_jobTitle"),
        "email" => Loc.Instance.T("pcCockpitField_email"),
        "address" => Loc.Instance.T("pcCockpitField_address"),
        "birthday" => Loc.Instance.T("pcCockpitField_birthday"),
        "bio" => Loc.Instance.T("pcCockpitField_bio"),
        _ => key,
    };
}

public sealed partial class DuplicatesViewModel : ObservableObject
{
    private readonly Repository _repo;

    public DuplicatesViewModel(Repository repo)
    {
        _repo = repo;
        Reload();
    }

    public ObservableCollection<DupeGroupVm> Groups { get; } = new();
    [ObservableProperty] private bool _isEmpty;
    public bool MergedAny { get; private set; }

    public void Reload()
    {
        Groups.Clear();
        foreach (var group in _repo.FindDuplicateGroups())
            Groups.Add(new DupeGroupVm(group, _repo));
        IsEmpty = Groups.Count == 0;
    }

    [RelayCommand]
    private void MergeGroup(DupeGroupVm? group)
    {
        // Returns without action when there is no group or no primary.
        if (group?.SelectedPrimary == null) return;
        var primary = group.SelectedPrimary;
        var others = group.Members.Where(m => m.Id != primary.Id).Select(m => m.Id).ToList();
        // A group with only the primary has nothing to merge.
        if (others.Count == 0) return;

        if (MessageBox.Show(
                Loc.Instance.T("pcDupConfirm", new Dictionary<string, object?> { ["count"] = others.Count, ["name"] = primary.Name }),
                Loc.Instance.T("pcDupWindowTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning)
            != MessageBoxResult.Yes) return;

        // The chosen values are written after the merge, so they override whatever the merged
        // primary holds.
        _repo.MergeContacts(primary.Id, others);
        foreach (var fc in group.FieldChoices)
            _repo.SetContactField(primary.Id, fc.FieldKey, fc.Selected);

        MergedAny = true;
        // The group is removed locally instead of calling Reload, so the other groups keep the
        // user's selections.
        Groups.Remove(group);
        IsEmpty = Groups.Count == 0;
    }
}
