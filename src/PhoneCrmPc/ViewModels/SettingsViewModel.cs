using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhoneCrmPc.Core;
using PhoneCrmPc.Localization;

namespace PhoneCrmPc.ViewModels;

/// <summary>A choice of a settings list: the stored value and its shown label.</summary>
public sealed record SettingOption(string Value, string Label);

/// <summary>
/// The Settings screen: every setting the program reads, loaded from and saved to
/// <see cref="SettingsService"/>. Saving applies them at once.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    [ObservableProperty] private string _serverUrl;
    [ObservableProperty] private string _syncSecret;
    [ObservableProperty] private string _language;
    [ObservableProperty] private string _theme;
    [ObservableProperty] private double _fontScale;
    [ObservableProperty] private string _nameSortOrder;
    [ObservableProperty] private bool _keepPhoneLinkActive;
    [ObservableProperty] private string _transcriptionEngine;
    [ObservableProperty] private double _enrichmentMinConfidence;
    [ObservableProperty] private string _meetingMicDevice;
    [ObservableProperty] private string _savedHint = "";

    /// <summary>The enrichment source switches, bound directly.</summary>
    public EnrichmentSources Sources { get; }

    /// <summary>"" = the system language, then <see cref="Loc.Languages"/>.</summary>
    public List<SettingOption> Languages { get; }

    /// <summary>"" = the default microphone, then the recording devices.</summary>
    public List<SettingOption> Microphones { get; }

    /// <summary>The Chrome extension's pairing token, shown read-only.</summary>
    public string ExtensionToken { get; }

    public SettingsViewModel()
    {
        // Created (and saved) before the settings are read, so a later save keeps it.
        ExtensionToken = ExtensionPairing.GetOrCreate();
        var s = SettingsService.Load();
        _serverUrl = s.ServerUrl;
        _syncSecret = s.SyncSecret;
        _language = s.Language;
        _theme = s.Theme;
        _fontScale = s.FontScale;
        _nameSortOrder = s.NameSortOrder;
        _keepPhoneLinkActive = s.KeepPhoneLinkActive;
        _transcriptionEngine = s.TranscriptionEngine;
        _enrichmentMinConfidence = s.EnrichmentMinConfidence;
        _meetingMicDevice = s.MeetingMicDevice;
        Sources = s.EnrichmentSources;

        Languages = [new("", Loc.Instance.T("pcSettingsLanguageSystem")),
            .. Loc.Languages.Select(l => new SettingOption(l.Code, l.Name))];
        Microphones = [new("", Loc.Instance.T("pcSettingsMicDefault")),
            .. MeetingRecorder.Microphones().Select(m => new SettingOption(m, m))];
    }

    [RelayCommand]
    private void Save()
    {
        // Loaded afresh so values this screen does not show (tokens, update checks) are kept.
        var s = SettingsService.Load();
        var serverChanged = s.ServerUrl != ServerUrl.Trim() || s.SyncSecret != SyncSecret.Trim();
        var linkChanged = s.KeepPhoneLinkActive != KeepPhoneLinkActive;

        s.ServerUrl = ServerUrl.Trim();
        s.SyncSecret = SyncSecret.Trim();
        s.Language = Language;
        s.Theme = Theme;
        s.FontScale = FontScale;
        s.NameSortOrder = NameSortOrder;
        s.KeepPhoneLinkActive = KeepPhoneLinkActive;
        s.TranscriptionEngine = TranscriptionEngine;
        s.EnrichmentSources = Sources;
        s.EnrichmentMinConfidence = EnrichmentMinConfidence;
        s.MeetingMicDevice = MeetingMicDevice;
        SettingsService.Save(s);

        Loc.Instance.SetLanguage(s.Language);
        NameSort.CurrentOrder = s.NameSortOrder;
        ThemeService.Apply(s.Theme);
        FontScaleService.Apply(s.FontScale);
        if (linkChanged) (Application.Current as App)?.SetBackgroundLink(s.KeepPhoneLinkActive);
        if (serverChanged) SyncCoordinator.Instance.Reconfigure();
        SavedHint = Loc.Instance.T("pcSettingsSaved");
    }
}
