using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PhoneCrmPc.Core;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.Core.Sync;
using PhoneCrmPc.Localization;
using PhoneCrmPc.Views;

namespace PhoneCrmPc.ViewModels;

/// <summary>
/// Le carnet : la liste des contacts (recherche), la fiche du contact choisi (appel, SMS, photo,
/// notes, recherche de coordonnées) et le panneau « Ajouter depuis LinkedIn ».
/// </summary>
public sealed partial class ContactsViewModel : ObservableObject
{
    private readonly Repository? _repo;

    public ObservableCollection<ContactListItem> Contacts { get; } = new();
    [ObservableProperty] private string _query = "";
    [ObservableProperty] private ContactListItem? _selected;

    // ----- The selected contact's card -----
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCard))] private ContactDetail? _card;
    public bool HasCard => Card != null;
    [ObservableProperty] private string _birthdayText = "";
    public ObservableCollection<LinkRow> Links { get; } = new();
    public ObservableCollection<TaskItem> OpenTasks { get; } = new();
    public ObservableCollection<NoteItem> Notes { get; } = new();
    [ObservableProperty] private string _newNote = "";
    /// <summary>What the last photo, lookup or phone action reported.</summary>
    [ObservableProperty] private string _cardStatus = "";

    // ----- Find coordinates -----
    public ObservableCollection<LookupRow> LookupRows { get; } = new();
    [ObservableProperty] private bool _isLookingUp;
    [ObservableProperty] private bool _hasLookup;

    // ----- The LinkedIn panel (open while not null) -----
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLinkedInOpen))] private LinkedInImportViewModel? _linkedIn;
    public bool IsLinkedInOpen => LinkedIn != null;

    public ContactsViewModel(Repository? repo)
    {
        _repo = repo;
        LoadList();
    }

    /// <summary>
    /// Every change to the search text reloads the list from the repository.
    /// </summary>
    partial void OnQueryChanged(string value) => LoadList();

    partial void OnSelectedChanged(ContactListItem? value) => LoadCard(value?.Id);

    private void LoadList()
    {
        if (_repo == null) return;
        // The id is taken before Clear. When the contact is no longer listed after the reload,
        // Selected becomes null and the card empties.
        var keep = Selected?.Id;
        Contacts.Clear();
        foreach (var c in _repo.GetContacts(Query)) Contacts.Add(c);
        // The selection survives a reload as long as the contact is still listed.
        if (keep != null) Selected = Contacts.FirstOrDefault(c => c.Id == keep);
    }

    /// <summary>Shows that contact, clearing the search when it hides it.</summary>
    public void SelectById(string id)
    {
        var row = Contacts.FirstOrDefault(c => c.Id == id);
        // The search is cleared only when it hides the contact. Setting Query reloads the list
        // through OnQueryChanged before the second lookup.
        if (row == null && Query.Length > 0)
        {
            Query = "";
            row = Contacts.FirstOrDefault(c => c.Id == id);
        }
        // Selecting the contact already shown reloads its card instead.
        if (Equals(Selected, row)) LoadCard(row?.Id);
        else Selected = row;
    }

    private void LoadCard(string? id)
    {
        Card = id == null ? null : _repo?.GetContactDetail(id);
        BirthdayText = DateField.Format(Card?.Birthday ?? "");
        // Every card collection and status is reset first, so a missing card shows nothing left
        // over from the previous contact.
        Links.Clear();
        OpenTasks.Clear();
        Notes.Clear();
        LookupRows.Clear();
        HasLookup = false;
        CardStatus = "";
        if (Card == null || _repo == null) return;
        foreach (var l in Card.Links) Links.Add(new LinkRow(l));
        // Only open tasks are listed.
        foreach (var t in Card.Tasks) if (!t.Done) OpenTasks.Add(t);
        // Notes come from the repository, not from the card detail.
        foreach (var n in _repo.GetNotes(Card.Id)) Notes.Add(n);
    }

    [RelayCommand]
    private void AddNote()
    {
        if (Card == null || _repo == null || string.IsNullOrWhiteSpace(NewNote)) return;
        // New notes go to the top and are stored trimmed. Blank text was refused above.
        Notes.Insert(0, _repo.AddNote(Card.Id, NewNote.Trim()));
        NewNote = "";
    }

    // ----------------------------------------------------------- Phone

    private static MainWindow? Main => Application.Current?.MainWindow as MainWindow;

    [RelayCommand]
    private async Task Call(string? number)
    {
        if (string.IsNullOrWhiteSpace(number)) return;
        bool ok;
        // Any exception from the phone link counts as a failure and is reported like one.
        try { ok = await PhoneLink.DialAsync(number); } catch { ok = false; }
        Main?.NotifyPhoneCommand(ok, "pcLinkCallSent", number);
    }

    [RelayCommand]
    private async Task Sms(string? number)
    {
        if (string.IsNullOrWhiteSpace(number)) return;
        var dlg = new SmsDialog(number) { Owner = Application.Current?.MainWindow };
        if (dlg.ShowDialog() != true) return;
        bool ok;
        try { ok = await PhoneLink.SmsAsync(number, dlg.Body); } catch { ok = false; }
        Main?.NotifyPhoneCommand(ok, "pcLinkSmsSent", number);
    }

    // ----------------------------------------------------------- Photo

    /// <summary>Picks an image, crops it round, keeps it locally and sends it to the server.</summary>
    [RelayCommand]
    private async Task ChangePhoto()
    {
        if (Card == null) return;
        // The uuid is taken before the dialogs, so the photo is stored under the contact it was
        // picked for.
        var uuid = Card.Uuid;
        var dlg = new OpenFileDialog { Filter = Loc.Instance.T("pcLinkedinImageFilter") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff" };
        if (dlg.ShowDialog() != true) return;
        BitmapImage image;
        try
        {
            image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file at EndInit, so read or decode errors surface in this try
            // and the file is not held open.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(dlg.FileName);
            image.EndInit();
        }
        catch (Exception ex)
        {
            CardStatus = Loc.Instance.T("pcContactPhotoError", new Dictionary<string, object?> { ["error"] = ex.Message });
            return;
        }
        var crop = new CropWindow(image) { Owner = Application.Current?.MainWindow };
        if (crop.ShowDialog() != true || crop.ResultJpeg is not { } bytes) return;

        // Kept locally first, so the photo shows even when the upload below fails.
        PhotoService.Instance.SetLocal(uuid, bytes);
        CardStatus = "";
        var s = SettingsService.Load();
        // Without a server the photo stays on this PC only.
        if (string.IsNullOrWhiteSpace(s.ServerUrl) || string.IsNullOrWhiteSpace(s.SyncSecret)) return;
        // Stored on the server under "photo_" + uuid + ".jpg".
        try { await new BlobClient(s.ServerUrl, s.SyncSecret).PutAsync("photo_" + uuid + ".jpg", bytes); }
        catch (Exception ex)
        {
            CardStatus = Loc.Instance.T("pcContactPhotoError", new Dictionary<string, object?> { ["error"] = ex.Message });
        }
    }

    // ----------------------------------------------------------- Find coordinates

    [RelayCommand]
    private async Task FindCoordinates()
    {
        // Captured so the result can be checked against the card shown after the await.
        var card = Card;
        // A lookup that is already running is not started twice.
        if (card == null || IsLookingUp) return;
        var s = SettingsService.Load();
        if (string.IsNullOrWhiteSpace(s.ServerUrl) || string.IsNullOrWhiteSpace(s.SyncSecret))
        {
            CardStatus = Loc.Instance.T("pcContactLookupNeedServer");
            return;
        }
        LookupRows.Clear();
        HasLookup = false;
        CardStatus = "";
        IsLookingUp = true;
        try
        {
            var r = await new DeepLookupClient(s.ServerUrl, s.SyncSecret).FindCoordinatesAsync(card.Name, card.Company, card.JobTitle);
            // Another contact was opened meanwhile: these rows are not its own.
            if (Card?.Id != card.Id) return;
            foreach (var p in r.Phones) LookupRows.Add(new LookupRow { Kind = "phone", Value = p.Value, Label = p.Label, Source = p.Source });
            foreach (var e in r.Emails) LookupRows.Add(new LookupRow { Kind = "email", Value = e.Value, Label = e.Label, Source = e.Source });
            foreach (var p in r.Profiles) LookupRows.Add(new LookupRow { Kind = "profile", Value = p.Value, Label = p.Label, Source = p.Source });
            if (r.Address is { } a) LookupRows.Add(new LookupRow { Kind = "address", Value = a.Value, Label = a.Label, Source = a.Source });
            if (r.EmailPattern is { } m) LookupRows.Add(new LookupRow { Kind = "email_pattern", Value = m.Value, Label = m.Label, Source = m.Source });
            HasLookup = LookupRows.Count > 0;
            // An empty result says so instead of leaving the status blank.
            if (r.IsEmpty) CardStatus = Loc.Instance.T("pcContactLookupNone");
        }
        catch (Exception ex)
        {
            CardStatus = Loc.Instance.T("pcContactLookupError", new Dictionary<string, object?> { ["error"] = ex.Message });
        }
        finally { IsLookingUp = false; }
    }

    /// <summary>
    /// Writes the ticked rows: numbers are added, the first email and address fill the card
    /// when it has none (else they become facts), profiles become links, the email pattern a fact.
    /// </summary>
    [RelayCommand]
    private void AddPicked()
    {
        var card = Card;
        if (card == null || _repo == null) return;
        // These flags let only the first picked email and address fill empty card fields. Later
        // ones become facts.
        var hasEmail = !string.IsNullOrWhiteSpace(card.Email);
        var hasAddress = !string.IsNullOrWhiteSpace(card.Address);
        var count = 0;
        foreach (var row in LookupRows.Where(r => r.Picked))
        {
            switch (row.Kind)
            {
                case "phone":
                    _repo.AddNumber(card.Id, row.Value, row.Label);
                    break;
                case "email" when !hasEmail:
                    _repo.SetContactField(card.Id, "email", row.Value);
                    hasEmail = true;
                    break;
                case "email":
                    _repo.AddFact(card.Id, Loc.Instance.T("pcCockpitField_email"), row.Value);
                    break;
                case "profile":
                    // The link kind is derived from the URL, with "other" as fallback.
                    _repo.AddLink(card.Id, EnrichmentRunner.LinkKind(row.Value, "other"), row.Value);
                    break;
                case "address" when !hasAddress:
                    _repo.SetContactField(card.Id, "address", row.Value);
                    hasAddress = true;
                    break;
                case "address":
                    _repo.AddFact(card.Id, Loc.Instance.T("pcCockpitField_address"), row.Value);
                    break;
                case "email_pattern":
                    _repo.AddFact(card.Id, Loc.Instance.T("pcContactLookupEmailPattern"), row.Value);
                    break;
                default:
                    // Unknown kinds are skipped and not counted.
                    continue;
            }
            count++;
        }
        // Reloading shows what was written and also clears the lookup rows.
        LoadCard(card.Id);
        CardStatus = Loc.Instance.T("pcContactLookupAdded", new Dictionary<string, object?> { ["count"] = count });
    }

    // ----------------------------------------------------------- LinkedIn panel

    [RelayCommand]
    private void OpenLinkedInPanel() => OpenLinkedIn(null, null);

    /// <summary>Opens the panel on the selected contact, with text captured elsewhere when given.</summary>
    public void OpenLinkedIn(string? text, string? hint)
    {
        if (_repo == null) return;
        var s = SettingsService.Load();
        // With no card open the panel starts without a contact id and with an empty name.
        var vm = new LinkedInImportViewModel(_repo, Card?.Id, Card?.Name ?? "", s.ServerUrl, s.SyncSecret, text, hint);
        vm.CloseRequested = () => LinkedIn = null;
        // The written (or created) contact is listed and opened.
        vm.AppliedToContact = id => { LoadList(); SelectById(id); };
        LinkedIn = vm;
    }
}
