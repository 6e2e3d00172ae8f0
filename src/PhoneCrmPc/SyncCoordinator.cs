using System.Text.Json;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhoneCrmPc.Core;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.Core.Sync;
using PhoneCrmPc.Localization;

namespace PhoneCrmPc;

/// <summary>
/// Opens the local database and keeps it in step with the central server: configures PhoneLink and
/// CallWatcher, keeps the subscription state (cached on disk, refreshed from the server) and runs
/// the reconcile exchange at start, every minute and after each call. The main window's
/// DataContext.
/// </summary>
public sealed partial class SyncCoordinator : ObservableObject
{
    public static SyncCoordinator Instance { get; } = new();

    private SyncCoordinator()
    {
        // The status text follows a language change.
        Loc.Instance.PropertyChanged += (_, _) => OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>Null until Initialize opened it.</summary>
    public Repository? Repository { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private SyncStatus _status = SyncStatus.Idle;

    /// <summary>The status, localized (pcSyncStatus_Idle, _Syncing, _Synced, _Offline, _Error, _Expired).</summary>
    public string StatusText => Loc.Instance.T("pcSyncStatus_" + Status);

    /// <summary>Raised on the UI thread after a sync applied changes from other devices.</summary>
    public event Action? RemoteChangesApplied;

    private static string SubscriptionCacheFile => Path.Combine(SettingsService.Dir, "subscription.json");

    private string _serverUrl = "";
    private string _secret = "";
    private bool _syncing;
    private DispatcherTimer? _timer;

    public void Initialize()
    {
        if (Repository != null) return;
        Repository = new Repository(Path.Combine(SettingsService.Dir, "crm.db"));

        RestoreSubscription();
        Subscription.Changed += SaveSubscription;

        Reconfigure();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _timer.Tick += async (_, _) => await SyncNowAsync();
        _timer.Start();
    }

    /// <summary>(Re)reads the server URL and secret from the settings: PhoneLink, CallWatcher,
    /// subscription refresh and a sync. Called at start and after Settings changed them.</summary>
    public void Reconfigure()
    {
        var s = SettingsService.Load();
        _serverUrl = s.ServerUrl.Trim();
        _secret = s.SyncSecret.Trim();
        PhoneLink.Configure(s.ServerUrl, s.SyncSecret);
        CallWatcher.Instance.Configure(s);
        _ = RefreshSubscriptionAsync();
        _ = SyncNowAsync();
    }

    private bool Configured => _serverUrl.Length > 0 && _secret.Length > 0;

    /// <summary>One reconcile exchange; a call while one is running does nothing.</summary>
    [RelayCommand]
    public async Task SyncNowAsync()
    {
        if (Repository is not { } repo || _syncing) return;
        if (!Configured) { Status = SyncStatus.Idle; return; }
        _syncing = true;
        Status = SyncStatus.Syncing;
        try
        {
            var cursorBefore = repo.GetCursor();
            Status = await new Reconciler(repo, new SyncClient(_serverUrl, _secret)).SyncOnceAsync();
            // A moved cursor means the server handed over a batch, which was applied.
            if (repo.GetCursor() != cursorBefore) RemoteChangesApplied?.Invoke();
        }
        finally { _syncing = false; }
    }

    private async Task RefreshSubscriptionAsync()
    {
        if (!Configured) return;
        try
        {
            var status = await new AccountsClient(_serverUrl, _secret).StatusAsync();
            // SetStatus raises Changed, which rewrites the cache.
            if (status != null) Subscription.SetStatus(status);
        }
        catch { /* offline: the cached state stays in force */ }
    }

    private static void RestoreSubscription()
    {
        try
        {
            if (!File.Exists(SubscriptionCacheFile)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(SubscriptionCacheFile));
            var root = doc.RootElement;
            var expired = root.TryGetProperty("expired", out var e) && e.ValueKind == JsonValueKind.True;
            var status = root.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.String
                ? AccountStatus.FromJson(st.GetString() ?? "")
                : null;
            Subscription.Restore(status, expired);
        }
        catch { }
    }

    private static void SaveSubscription()
    {
        try
        {
            File.WriteAllText(SubscriptionCacheFile, JsonSerializer.Serialize(new
            {
                status = Subscription.Status?.ToJson(),
                expired = Subscription.Expired,
            }));
        }
        catch { }
    }
}
