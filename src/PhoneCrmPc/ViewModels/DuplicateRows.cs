using CommunityToolkit.Mvvm.ComponentModel;
using PhoneCrmPc.Core.Data;

namespace PhoneCrmPc.ViewModels;

/// <summary>Une fiche d'un groupe de doublons.</summary>
public sealed class DupeMemberVm
{
    public string Id { get; }
    public string Uuid { get; }
    public string Name { get; }
    public string Company { get; }
    public string Number { get; }
    public long AvatarColor { get; }

    /// <summary>
    /// The values are taken once at construction and the properties are read-only, so later changes
    /// to the source are not seen here.
    /// </summary>
    public DupeMemberVm(DuplicateContact c)
    {
        Id = c.Id;
        Uuid = c.Uuid;
        Name = c.Name;
        Company = c.Company;
        Number = c.Number;
        AvatarColor = c.AvatarColor;
    }
}

/// <summary>Un champ en conflit dans un groupe : les valeurs trouvées et celle retenue.</summary>
public sealed partial class FieldChoiceVm : ObservableObject
{
    public string FieldKey { get; }
    public string Label { get; }
    public List<string> Values { get; }
    /// <summary>
    /// Selected raises change notifications for two-way binding. The constructor sets the field
    /// directly, so nothing fires during construction.
    /// </summary>
    [ObservableProperty] private string _selected;

    public FieldChoiceVm(string fieldKey, string label, List<string> values, string selected)
    {
        FieldKey = fieldKey;
        Label = label;
        // The list is kept by reference, not copied.
        Values = values;
        _selected = selected;
    }
}
