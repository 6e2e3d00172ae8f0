/*
 * Builds what a call popup shows. On construction it looks the number up in the repository. When a
 * contact detail comes back, it copies the contact's identity, all its facts and only its
 * unfinished tasks. Otherwise it shows the supplied name or a localized unknown label, and IsKnown
 * stays false. State decides which call buttons appear, and the note command writes through the
 * repository only for a recognized contact.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.Localization;
using System.Collections.ObjectModel;

namespace PhoneCrmPc.ViewModels;

/// <summary>
/// Baby-CRM de l'appel : contact reconnu (identité, faits transmis, dernières tâches ouvertes) ou
/// alerte « inconnu » (on ne crée pas un contact automatiquement).
/// </summary>
public sealed partial class CallPopupViewModel : ObservableObject
{
    private readonly Repository _repo;
    /// <summary>
    /// Null when the number matched no contact; AddNote then returns early, so unknown callers
    /// never receive notes.
    /// </summary>
    private readonly string? _contactId;

    public string Direction { get; }
    /// <summary>Vrai en sonnerie ENTRANTE (boutons décrocher/refuser) — pas en sortant ni en cours.</summary>
    public bool IsRingingIncoming => State == "ringing" && Direction != "outgoing";
    public bool IsActive => State == "active";

    [ObservableProperty] private string _headline = "";
    /// <summary>« ringing » (sonne, boutons décrocher/refuser en entrant), « active » (en cours) ou « ended » (fin de l'appel).</summary>
    [NotifyPropertyChangedFor(nameof(IsRingingIncoming))] [NotifyPropertyChangedFor(nameof(IsActive))]
    [ObservableProperty] private string _state = "ringing";
    [ObservableProperty] private string _number = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _company = "";
    [ObservableProperty] private string _uuid = "";
    [ObservableProperty] private long _avatarColor;
    [ObservableProperty] private bool _isKnown;
    [ObservableProperty] private string _noteText = "";
    [ObservableProperty] private string _noteHint = "";

    public ObservableCollection<FactItem> Facts { get; } = new();
    public ObservableCollection<TaskItem> Tasks { get; } = new();

    public CallPopupViewModel(Repository repo, string number, string direction, string name)
    {
        _repo = repo;
        Number = number;
        Direction = direction;
        Headline = direction == "outgoing" ? Loc.Instance.T("pcCallOutgoing") : Loc.Instance.T("pcCallIncoming");

        _contactId = repo.ContactIdByNumber(number);
        // Both lookups must succeed: an id whose detail comes back null still falls into the
        // unknown branch, with IsKnown left false and no facts or tasks loaded.
        var detail = _contactId != null ? repo.GetContactDetail(_contactId) : null;
        if (detail != null)
        {
            IsKnown = true;
            Name = detail.Name;
            Company = detail.Company;
            Uuid = detail.Uuid;
            AvatarColor = detail.AvatarColor;
            foreach (var f in detail.Facts) Facts.Add(f);
            foreach (var t in detail.Tasks) if (!t.Done) Tasks.Add(t);
        }
        else
        {
            Name = string.IsNullOrWhiteSpace(name) ? Loc.Instance.T("pcCallUnknownContact") : name;
            // The hash is widened to long before Abs, so an int.MinValue hash cannot overflow, and
            // the same number gives the same colour within a run.
            AvatarColor = System.Math.Abs((long)number.GetHashCode());
        }
    }

    [RelayCommand]
    private void AddNote()
    {
        if (_contactId == null || string.IsNullOrWhiteSpace(NoteText)) return;
        // The stored note is trimmed; clearing NoteText afterwards empties the input, and NoteHint
        // confirms the save.
        _repo.AddNote(_contactId, NoteText.Trim());
        NoteText = "";
        NoteHint = Loc.Instance.T("pcCallNoteAdded");
    }
}
