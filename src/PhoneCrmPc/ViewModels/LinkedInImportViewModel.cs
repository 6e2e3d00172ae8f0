/*
 * Turns LinkedIn profile text into contact data. Text comes from the constructor, the clipboard or
 * OCR of image files, and collects in InputText. AnalyzeAsync sends that text to the server parser
 * with a name hint. ShowProfile copies the parsed profile into editable properties and calls
 * ResolveTarget to pick the contact to complete. Apply then creates a contact or uses the resolved
 * one, writes card fields through LinkedInImportWriter, and adds a history note built from the
 * ticked sections. _profile and _targetContactId carry state between these steps, and the note is
 * only built once an analysis has set _profile.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PhoneCrmPc.Core;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.Core.Sync;
using PhoneCrmPc.Localization;

namespace PhoneCrmPc.ViewModels;

/// <summary>
/// Import LinkedIn depuis le PC : collage de texte ou de capture + OCR du presse-papiers,
/// analyse IA côté serveur, puis enrichissement du dossier contact (fiche + notes
/// d'historique) avec les expériences, formations et compétences voulus.
/// </summary>
public sealed partial class LinkedInImportViewModel : ObservableObject
{
    /// <summary>
    /// Used to look up, create and read contacts and to add notes.
    /// </summary>
    private readonly Repository _repo;
    private readonly string _baseUrl;
    private readonly string _secret;
    /// <summary>
    /// Contact selected when the window opened; null means none, so a free paste can only target a
    /// contact found by name.
    /// </summary>
    private readonly string? _selectedContactId;
    private readonly string _selectedContactName;
    /// <summary>
    /// Sent to the parser as the hint in place of _selectedContactName, and used as FullName when
    /// the parser finds no name.
    /// </summary>
    private readonly string? _hintName;
    /// <summary>
    /// Set whenever initialText is non-null, even if it is empty, and it then makes ResolveTarget
    /// prefer a name match from the address book.
    /// </summary>
    private readonly bool _preferNameMatch;

    public Action? CloseRequested;
    /// <summary>Déclenché quand une écriture a changé le dossier contact ciblé.</summary>
    public Action<string>? AppliedToContact;

    /// <summary>
    /// Last profile that parsed successfully; null until then, and a null profile makes the counts,
    /// previews and import note empty.
    /// </summary>
    private LinkedInProfile? _profile;
    /// <summary>
    /// Contact Apply will complete; null means Apply creates one.
    /// </summary>
    private string? _targetContactId;

    [ObservableProperty] private string _inputText = "";
    [ObservableProperty] private bool _isAnalyzing;
    [ObservableProperty] private bool _isReadingImage;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string _error = "";
    [ObservableProperty] private bool _hasResult;

    // Profil extrait — modifiable avant l'import.
    [ObservableProperty] private string _fullName = "";
    [ObservableProperty] private string _jobTitle = "";
    [ObservableProperty] private string _company = "";
    [ObservableProperty] private string _location = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _url = "";
    [ObservableProperty] private string _website = "";
    [ObservableProperty] private string _summary = "";

    /// <summary>
    /// ShowProfile resets these to whether each section has entries; BuildImportNote also checks
    /// the counts, so ticking an empty section adds nothing.
    /// </summary>
    [ObservableProperty] private bool _includeExperiences = true;
    [ObservableProperty] private bool _includeEducation = true;
    [ObservableProperty] private bool _includeSkills = true;

    /// <summary>Nom absent ou sans rapport : la personne analysée devient un nouveau contact.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CompleteExisting))]
    private bool _createNew;

    /// <summary>
    /// Empty when no contact is targeted.
    /// </summary>
    [ObservableProperty] private string _matchLabel = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasApplyStatus))]
    private string _applyStatus = "";

    public bool HasError => Error.Length > 0;
    public bool HasApplyStatus => ApplyStatus.Length > 0;
    public bool HasTarget => _targetContactId != null;

    /// <summary>Inverse de CreateNew, liaison du contrôle « Compléter ce dossier » / « Créer un contact ».</summary>
    public bool CompleteExisting
    {
        get => !CreateNew;
        set => CreateNew = !value;
    }

    /// <summary>
    /// The comparison is false when _profile is null, because a lifted null compared with 0 is
    /// false.
    /// </summary>
    public bool HasExperiences => _profile?.Experiences.Count > 0;
    public bool HasEducation => _profile?.Formations.Count > 0;
    public bool HasSkills => _profile?.Competences.Count > 0;

    /// <summary>
    /// These are computed on each read from _profile, which is not observable, so ShowProfile
    /// raises their change notifications itself.
    /// </summary>
    public string ExperiencesLabel => Loc.Instance.T("pcLinkedinIncludeExperiences",
        new Dictionary<string, object> { ["count"] = _profile?.Experiences.Count ?? 0 });
    public string EducationLabel => Loc.Instance.T("pcLinkedinIncludeEducation",
        new Dictionary<string, object> { ["count"] = _profile?.Formations.Count ?? 0 });
    public string SkillsLabel => Loc.Instance.T("pcLinkedinIncludeSkills",
        new Dictionary<string, object> { ["count"] = _profile?.Competences.Count ?? 0 });

    /// <summary>
    /// One bullet per entry, joined by JoinDash, for example "• Engineer — Acme (2020)".
    /// </summary>
    public string ExperiencesPreview => _profile == null ? "" :
        string.Join("\n", _profile.Experiences.Select(e => "• " + JoinDash(e.Poste, e.Entreprise, e.Periode)));
    public string EducationPreview => _profile == null ? "" :
        string.Join("\n", _profile.Formations.Select(f => "• " + JoinDash(f.Diplome, f.Etablissement, f.Periode)));
    public string SkillsPreview => _profile == null ? "" : string.Join(", ", _profile.Competences);

    /// <summary>Jeton d'appairage de l'extension navigateur.</summary>
    public string PairingToken => ExtensionPairing.GetOrCreate();

    public LinkedInImportViewModel(Repository repo, string? selectedContactId, string selectedContactName,
        string baseUrl, string secret, string? initialText = null, string? hintName = null)
    {
        _repo = repo;
        _selectedContactId = selectedContactId;
        _selectedContactName = selectedContactName;
        _baseUrl = baseUrl;
        _secret = secret;
        _hintName = hintName;
        // Recorded before InputText is set, so a text passed at opening also switches the
        // targeting rule.
        _preferNameMatch = initialText != null;
        if (initialText != null)
            InputText = initialText;
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke();

    /// <summary>
    /// Colle depuis le presse-papiers : texte collé tel quel, ou image (capture) lue par OCR
    /// pour former l'entrée.
    /// </summary>
    [RelayCommand]
    private async Task PasteAsync()
    {
        var text = "";
        System.Windows.Media.Imaging.BitmapSource? image = null;
        try
        {
            // When the clipboard holds both, text wins and the image is ignored.
            if (Clipboard.ContainsText())
                text = Clipboard.GetText() ?? "";
            else if (Clipboard.ContainsImage())
                image = Clipboard.GetImage();
        }
        catch { /* presse-papiers verrouillé par une autre application */ }

        // Whitespace-only text counts as nothing; since the image is read only when there is no
        // text, this case ends with the clipboard-empty error.
        if (!string.IsNullOrWhiteSpace(text))
        {
            // Pasted text replaces the input, while OCR text is appended.
            Error = "";
            InputText = text;
            return;
        }
        if (image != null)
        {
            // The clipboard bitmap is encoded to PNG bytes so it takes the same byte-based OCR
            // path as image files.
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            await OcrIntoInputAsync(ms.ToArray());
            return;
        }
        Error = Loc.Instance.T("pcLinkedinClipboardEmpty");
    }

    /// <summary>Choisit une ou plusieurs images enregistrées (captures) et les lit par OCR.</summary>
    [RelayCommand]
    private async Task PickImageAsync()
    {
        var dlg = new OpenFileDialog
        {
            Filter = Loc.Instance.T("pcLinkedinImageFilter") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff",
            Multiselect = true,
        };
        if (dlg.ShowDialog() != true) return;
        await ImportImageFilesAsync(dlg.FileNames);
    }

    /// <summary>Lit des images (captures) par OCR et les ajoute à la zone de collage — saisie par fichiers, sans analyse IA.</summary>
    public async Task ImportImageFilesAsync(IEnumerable<string> files)
    {
        // Files are read one after another, so their OCR texts are appended in the order given.
        foreach (var path in files)
        {
            byte[] bytes;
            // A file that cannot be read is skipped without any error, and the rest are still
            // processed.
            try { bytes = await File.ReadAllBytesAsync(path); }
            catch { continue; }
            await OcrIntoInputAsync(bytes);
        }
    }

    private async Task OcrIntoInputAsync(byte[] image)
    {
        Error = "";
        IsReadingImage = true;
        try
        {
            // A null result is reported as OCR unavailable and an empty trimmed result as nothing
            // recognized; in both cases InputText stays as it was.
            var text = (await ScreenshotOcr.RecognizeAsync(image))?.Trim();
            if (text == null)
            {
                Error = Loc.Instance.T("pcLinkedinOcrUnavailable");
                return;
            }
            if (text.Length == 0)
            {
                Error = Loc.Instance.T("pcLinkedinOcrEmpty");
                return;
            }
            // Le texte OCR s'ajoute à ce qui est déjà collé : plusieurs captures se lisent à la suite.
            var existing = InputText.TrimEnd();
            // Example: existing "A\n" and new "B" give "A\n\nB".
            InputText = existing.Length == 0 ? text : existing + "\n\n" + text;
        }
        catch (Exception ex)
        {
            Error = Loc.Instance.T("pcLinkedinErrorGeneric",
                new Dictionary<string, object> { ["message"] = ex.Message });
        }
        finally
        {
            IsReadingImage = false;
        }
    }

    [RelayCommand]
    private async Task AnalyzeAsync()
    {
        // Prevents a second request while one is still running.
        if (IsAnalyzing) return;
        var text = InputText.Trim();
        if (text.Length == 0)
        {
            Error = Loc.Instance.T("pcLinkedinNeedText");
            return;
        }
        // Both the server address and the secret must be set before anything is sent.
        if (string.IsNullOrWhiteSpace(_baseUrl) || string.IsNullOrWhiteSpace(_secret))
        {
            Error = Loc.Instance.T("pcLinkedinNeedServer");
            return;
        }

        Error = "";
        // Clears the previous result and status so that stale data is not shown while the new
        // analysis runs.
        ApplyStatus = "";
        HasResult = false;
        IsAnalyzing = true;

        try
        {
            // Only the first 20,000 characters are sent.
            if (text.Length > 20000) text = text[..20000]; // garde-fou avant l'envoi API
            var hint = _hintName ?? _selectedContactName;
            var profile = await new LinkedInClient(_baseUrl, _secret).ParseAsync(text, hint);
            ShowProfile(profile);
        }
        catch (HttpRequestException hx)
        {
            // StatusCode is null when no response arrived, and such failures fall to the generic
            // message.
            Error = hx.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized => Loc.Instance.T("pcLinkedinErrorAuth"),
                System.Net.HttpStatusCode.PaymentRequired => Loc.Instance.T("pcLinkedinErrorSubscription"),
                System.Net.HttpStatusCode.ServiceUnavailable => Loc.Instance.T("pcLinkedinErrorAi"),
                _ => Loc.Instance.T("pcLinkedinErrorGeneric", new Dictionary<string, object> { ["message"] = hx.Message }),
            };
        }
        catch (Exception ex)
        {
            Error = Loc.Instance.T("pcLinkedinErrorGeneric",
                new Dictionary<string, object> { ["message"] = ex.Message });
        }
        finally
        {
            IsAnalyzing = false;
        }
    }

    private void ShowProfile(LinkedInProfile p)
    {
        _profile = p;
        // Only the hint name is a fallback here; the selected contact's name is not.
        FullName = p.FullName.Length > 0 ? p.FullName : (_hintName ?? "").Trim();
        // The current position is preferred; the headline is used only when there is none.
        JobTitle = p.Poste.Length > 0 ? p.Poste : p.Titre;
        Company = p.Entreprise;
        Location = p.Localisation;
        Email = p.Email;
        Phone = p.Telephone;
        Url = p.Url;
        Website = p.SiteWeb;
        Summary = p.Resume;
        IncludeExperiences = p.Experiences.Count > 0;
        IncludeEducation = p.Formations.Count > 0;
        IncludeSkills = p.Competences.Count > 0;

        // Must run after FullName is set, because the match is made on FullName.
        ResolveTarget();
        HasResult = true;
        OnPropertyChanged(nameof(HasExperiences));
        OnPropertyChanged(nameof(HasEducation));
        OnPropertyChanged(nameof(HasSkills));
        OnPropertyChanged(nameof(ExperiencesLabel));
        OnPropertyChanged(nameof(EducationLabel));
        OnPropertyChanged(nameof(SkillsLabel));
        OnPropertyChanged(nameof(ExperiencesPreview));
        OnPropertyChanged(nameof(EducationPreview));
        OnPropertyChanged(nameof(SkillsPreview));
    }

    /// <summary>
    /// Dossier contact ciblé par l'import. Texte passé à l'ouverture : un contact du carnet dont
    /// le nom correspond au profil analysé, sinon le contact sélectionné s'il porte ce nom.
    /// Collage libre : le contact sélectionné, sinon un contact du carnet au nom correspondant.
    /// Sans correspondance, c'est la création.
    /// </summary>
    private void ResolveTarget()
    {
        _targetContactId = null;
        string? name = null;
        // First contact in the full list whose name matches; an empty name skips the lookup. This
        // is computed before the branch, although the free-paste path with a selected contact
        // never uses it.
        var match = FullName.Trim().Length == 0 ? null
            : _repo.GetContacts(null).FirstOrDefault(c => NameNormalizer.Matches(c.Name, FullName));
        if (_preferNameMatch)
        {
            if (match != null)
            {
                _targetContactId = match.Id;
                name = match.Name;
            }
            else if (_selectedContactId != null && NameNormalizer.Matches(_selectedContactName, FullName))
            {
                _targetContactId = _selectedContactId;
                name = _selectedContactName;
            }
        }
        else if (_selectedContactId != null)
        {
            _targetContactId = _selectedContactId;
            name = _selectedContactName;
        }
        else if (match != null)
        {
            _targetContactId = match.Id;
            name = match.Name;
        }
        MatchLabel = _targetContactId == null
            ? ""
            : Loc.Instance.T("pcLinkedinTargetComplete", new Dictionary<string, object> { ["name"] = name! });
        // Also flips CompleteExisting; the user can still switch between completing and creating
        // afterwards.
        CreateNew = _targetContactId == null;
        OnPropertyChanged(nameof(HasTarget));
    }

    [RelayCommand]
    private void Apply()
    {
        var name = FullName.Trim();
        string contactId;
        var created = false;
        // A contact is also created when "complete" is ticked but no target exists.
        if (CreateNew || _targetContactId == null)
        {
            // Nothing is written without a name, and the status says why.
            if (name.Length == 0)
            {
                ApplyStatus = Loc.Instance.T("pcLinkedinNeedName");
                return;
            }
            var uuid = _repo.InsertContactLocal(name, Company.Trim());
            var newId = _repo.ContactIdByUuid(uuid);
            // An unresolved id ends here without a status message.
            if (newId == null) return;
            contactId = newId;
            created = true;
            // A second Apply completes the contact just created instead of creating another.
            _targetContactId = newId;
            MatchLabel = Loc.Instance.T("pcLinkedinTargetComplete", new Dictionary<string, object> { ["name"] = name });
            CreateNew = false;
            OnPropertyChanged(nameof(HasTarget));
        }
        else
        {
            contactId = _targetContactId;
        }

        var detail = _repo.GetContactDetail(contactId);
        // Returns without setting ApplyStatus, even if a contact was just created above.
        if (detail == null) return;

        // r.Count is the number of fields written, and r.BioWritten tells whether the summary
        // became the contact's bio.
        var r = LinkedInImportWriter.Complete(_repo, contactId, detail,
            JobTitle, Company, Email, Phone, Url, Location,
            Loc.Instance.T("pcLinkedinLocationLabel"),
            Summary, Website);
        // The summary goes into the note only when it was not written as the bio, so it is not
        // stored twice.
        var note = BuildImportNote(includeSummary: !r.BioWritten);
        if (note != null) _repo.AddNote(contactId, note);

        // Example: 3 fields, a note and a new contact give a total of 5.
        var total = r.Count + (note != null ? 1 : 0) + (created ? 1 : 0);
        ApplyStatus = total == 0
            ? Loc.Instance.T("pcLinkedinAppliedNothing")
            : Loc.Instance.T("pcLinkedinApplied", new Dictionary<string, object> { ["count"] = total });
        // Raised even when nothing was written.
        AppliedToContact?.Invoke(contactId);
    }

    /// <summary>
    /// Note d'historique résumant ce qui a été importé (formation, expériences, compétences,
    /// et le résumé du profil s'il n'a pas servi de bio au contact).
    /// </summary>
    private string? BuildImportNote(bool includeSummary)
    {
        var p = _profile;
        if (p == null) return null;
        var body = new StringBuilder();
        // Sections follow a fixed order: experiences, education, skills, then summary; a blank
        // line is added only between sections that are present.
        if (IncludeExperiences && p.Experiences.Count > 0)
        {
            body.AppendLine(Loc.Instance.T("pcLinkedinNoteExperiences"));
            foreach (var e in p.Experiences) body.AppendLine("• " + JoinDash(e.Poste, e.Entreprise, e.Periode));
        }
        if (IncludeEducation && p.Formations.Count > 0)
        {
            if (body.Length > 0) body.AppendLine();
            body.AppendLine(Loc.Instance.T("pcLinkedinNoteEducation"));
            foreach (var f in p.Formations) body.AppendLine("• " + JoinDash(f.Diplome, f.Etablissement, f.Periode));
        }
        if (IncludeSkills && p.Competences.Count > 0)
        {
            if (body.Length > 0) body.AppendLine();
            body.AppendLine(Loc.Instance.T("pcLinkedinNoteSkills"));
            body.AppendLine(string.Join(", ", p.Competences));
        }
        var summary = Summary.Trim();
        if (includeSummary && summary.Length > 0)
        {
            if (body.Length > 0) body.AppendLine();
            body.AppendLine(Loc.Instance.T("pcLinkedinNoteSummary"));
            body.AppendLine(summary);
        }
        // Returns null when no section produced text, so Apply adds no note.
        if (body.Length == 0) return null;
        var header = Loc.Instance.T("pcLinkedinNoteTitle",
            new Dictionary<string, object> { ["date"] = DateTime.Now.ToString("d") });
        // TrimEnd drops the newline left by the last AppendLine.
        return header + "\n\n" + body.ToString().TrimEnd();
    }

    /// <summary>
    /// Example: ("Engineer", "", "2019") gives "Engineer (2019)", ("", "", "2019") gives "2019",
    /// and all-empty input gives "".
    /// </summary>
    private static string JoinDash(string a, string b, string periode)
    {
        var first = string.Join(" — ", new[] { a.Trim(), b.Trim() }.Where(s => s.Length > 0));
        var p = periode.Trim();
        return first.Length == 0 ? p : p.Length == 0 ? first : $"{first} ({p})";
    }
}
