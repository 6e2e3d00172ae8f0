// Throwaway placeholders for the "start" side's classes, so the screens build on their own.
// Deleted at the merge; the real classes live on branch program-start.
using CommunityToolkit.Mvvm.ComponentModel;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.Core.Sync;
using Wpf.Ui.Controls;

namespace PhoneCrmPc;

public static class NavRequest
{
    public static string? ContactId { get; set; }
    public static string? LinkedInText { get; set; }
    public static string? LinkedInHint { get; set; }
    public static bool LinkedInOnOpen { get; set; }
}

public sealed partial class SyncCoordinator : ObservableObject
{
    public static SyncCoordinator Instance { get; } = new();
    public Repository? Repository { get; private set; }
    [ObservableProperty] private SyncStatus _status;
    public event Action? RemoteChangesApplied;
    public void Initialize() { }
    public Task SyncNowAsync() => Task.CompletedTask;
}

public partial class MainWindow : FluentWindow
{
    public void ShowContacts() { }
    public void ShowData() { }
    public void ShowReview() { }
    public void ShowVeille() { }
    public void ShowCall() { }
    public void NotifyPhoneCommand(bool ok, string key, string number) { }
    public void OpenImportDialog() { }
}

public static class ThemeService { public static void Apply(string theme) { } }
public static class FontScaleService { public static void Apply(double scale) { } }
public static class TelProtocol { public static void Register() { } }
public static class StartupRegistry { public static void Register() { } public static void Unregister() { } }
