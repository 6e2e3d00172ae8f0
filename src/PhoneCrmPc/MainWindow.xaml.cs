using System.Windows;
using System.Windows.Navigation;
using System.Windows.Threading;
using PhoneCrmPc.Core;
using PhoneCrmPc.Core.Sync;
using PhoneCrmPc.Localization;
using PhoneCrmPc.ViewModels;
using PhoneCrmPc.Views;
using Wpf.Ui.Controls;

namespace PhoneCrmPc;

/// <summary>
/// The main window: a column of navigation buttons and a Frame hosting the screens, the call
/// header shown on every screen, the subscription banner, the sync state and the "Record meeting"
/// control. Its DataContext is <see cref="SyncCoordinator.Instance"/>.
/// </summary>
public partial class MainWindow : FluentWindow
{
    private bool _navigated;
    private MeetingRecorder? _recorder;
    private DispatcherTimer? _meterTimer;

    public MainWindow()
    {
        InitializeComponent();
        Subscription.Changed += () => Dispatcher.BeginInvoke(new Action(RefreshBanner));
        CallWatcher.NewsAlert += OnNewsAlert;
        SyncCoordinator.Instance.RemoteChangesApplied += OnRemoteChangesApplied;
        // The pages read the repository, which Initialize opens after this constructor; the first
        // screen is shown when the window first loads, unless a Show… call came before.
        Loaded += (_, _) =>
        {
            RefreshBanner();
            if (!_navigated) ShowDashboard();
        };
    }

    // ----- Navigation -----

    public void ShowDashboard() => Navigate(new DashboardPage());
    public void ShowContacts() => Navigate(new ContactsPage());
    public void ShowData() => Navigate(new DataPage());
    public void ShowReview() => Navigate(new ReviewPage());
    public void ShowVeille() => Navigate(new VeillePage());
    public void ShowSettings() => Navigate(new SettingsPage());

    /// <summary>Brings the window forward; the call header is already on every screen.</summary>
    public void ShowCall() => (Application.Current as App)?.ShowMainWindow();

    private void Navigate(object page)
    {
        _navigated = true;
        MainFrame.Navigate(page);
    }

    // Each screen is built anew on arrival, so earlier pages are dropped from the journal.
    private void OnNavigated(object sender, NavigationEventArgs e)
    {
        while (MainFrame.CanGoBack) MainFrame.RemoveBackEntry();
    }

    private void OnNavDashboard(object sender, RoutedEventArgs e) => ShowDashboard();
    private void OnNavContacts(object sender, RoutedEventArgs e) => ShowContacts();
    private void OnNavData(object sender, RoutedEventArgs e) => ShowData();
    private void OnNavReview(object sender, RoutedEventArgs e) => ShowReview();
    private void OnNavVeille(object sender, RoutedEventArgs e) => ShowVeille();
    private void OnNavSettings(object sender, RoutedEventArgs e) => ShowSettings();

    /// <summary>The Data screen reloads after other devices' changes arrived, unless a cell is being edited.</summary>
    private void OnRemoteChangesApplied()
    {
        if (MainFrame.Content is DataPage { DataContext: DataViewModel { IsEditing: false } vm }) vm.Reload();
    }

    /// <summary>Modal import on the repository (from the Data screen).</summary>
    public void OpenImportDialog()
    {
        if (SyncCoordinator.Instance.Repository is not { } repo) return;
        new ImportDialog(repo) { Owner = this }.ShowDialog();
    }

    // ----- Phone commands and the call header -----

    /// <summary>Short status line after a command sent to the phone.</summary>
    public void NotifyPhoneCommand(bool ok, string key, string number)
    {
        PhoneStatusText.Text = ok
            ? Loc.Instance.T(key) + " " + number
            : Loc.Instance.T("pcPhoneCommandFailed", new Dictionary<string, object?> { ["number"] = number });
    }

    private async void OnAnswer(object sender, RoutedEventArgs e)
    {
        var number = CallState.Instance.Current?.Number ?? "";
        NotifyPhoneCommand(await PhoneLink.AnswerAsync(), "pcCallAnswer", number);
    }

    private async void OnReject(object sender, RoutedEventArgs e)
    {
        var number = CallState.Instance.Current?.Number ?? "";
        NotifyPhoneCommand(await PhoneLink.RejectAsync(), "pcCallReject", number);
    }

    private async void OnHangup(object sender, RoutedEventArgs e)
    {
        var number = CallState.Instance.Current?.Number ?? "";
        NotifyPhoneCommand(await PhoneLink.HangupAsync(), "pcCallHangup", number);
    }

    private void OnCloseCall(object sender, RoutedEventArgs e) => CallState.Instance.Current = null;

    // ----- Subscription banner, news toast -----

    private void RefreshBanner()
    {
        var (level, days) = Subscription.Banner();
        var args = new Dictionary<string, object?> { ["days"] = days };
        BannerText.Text = level switch
        {
            SubscriptionBannerLevel.ExpiresSoon => Loc.Instance.T("pcSubscriptionExpiresSoon", args),
            SubscriptionBannerLevel.Grace => Loc.Instance.T("pcSubscriptionGrace", args),
            SubscriptionBannerLevel.Expired => Loc.Instance.T("pcSubscriptionExpired"),
            _ => "",
        };
        BannerBar.Visibility = level == SubscriptionBannerLevel.None ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void OnNewsAlert(int count, string names)
        => AppToasts.News(Loc.Instance.T("pcNewsToastTitle", new Dictionary<string, object?> { ["count"] = count }), names);

    // ----- Record meeting -----

    private async void OnRecordMeeting(object sender, RoutedEventArgs e)
    {
        var repo = SyncCoordinator.Instance.Repository;
        var s = SettingsService.Load();
        if (repo == null || string.IsNullOrWhiteSpace(s.ServerUrl) || string.IsNullOrWhiteSpace(s.SyncSecret))
        {
            MeetingStatusText.Text = Loc.Instance.T("pcMeetingNeedsServer");
            return;
        }
        RecordButton.IsEnabled = false;
        MeetingStatusText.Text = Loc.Instance.T("pcMeetingChecking");
        var client = new MeetingsClient(s.ServerUrl, s.SyncSecret);
        var access = await client.AccessAsync();
        if (!access.Allowed && access.NeverActivated) access = await client.ActivateAsync();
        RecordButton.IsEnabled = true;
        if (!access.Allowed)
        {
            MeetingStatusText.Text = Loc.Instance.T("pcMeetingRefused", new Dictionary<string, object?> { ["reason"] = access.Reason });
            return;
        }
        if (!MeetingRecorder.HasMicrophone)
        {
            MeetingStatusText.Text = Loc.Instance.T("pcMeetingNoMicrophone");
            return;
        }

        _recorder = new MeetingRecorder { DeviceName = s.MeetingMicDevice };
        _recorder.Start();
        MeetingStatusText.Text = "";
        PauseButton.Content = Loc.Instance.T("pcMeetingPause");
        RecordButton.Visibility = Visibility.Collapsed;
        RecordPanel.Visibility = Visibility.Visible;
        _meterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _meterTimer.Tick += (_, _) => RefreshMeter();
        _meterTimer.Start();
        RefreshMeter();
    }

    private void RefreshMeter()
    {
        if (_recorder == null) return;
        ElapsedText.Text = _recorder.Elapsed.ToString(@"hh\:mm\:ss");
        LevelBar.Value = _recorder.Level;
        MeetingStatusText.Text = _recorder.TooQuiet ? Loc.Instance.T("pcMeetingTooQuiet") : "";
    }

    private void OnPauseMeeting(object sender, RoutedEventArgs e)
    {
        if (_recorder == null) return;
        _recorder.TogglePause();
        PauseButton.Content = Loc.Instance.T(_recorder.IsPaused ? "pcMeetingResume" : "pcMeetingPause");
    }

    private async void OnStopMeeting(object sender, RoutedEventArgs e)
    {
        if (_recorder == null) return;
        _meterTimer?.Stop();
        _meterTimer = null;
        // Elapsed reads zero once stopped, so the duration is taken first.
        var durationSec = (int)Math.Round(_recorder.Elapsed.TotalSeconds);
        var path = _recorder.Stop();
        _recorder = null;
        RecordPanel.Visibility = Visibility.Collapsed;
        RecordButton.Visibility = Visibility.Visible;
        MeetingStatusText.Text = "";
        if (path == null) return;

        var dlg = new MeetingCompanyDialog(CallState.Instance.Current?.Company ?? "") { Owner = this };
        // Cancel keeps the file on disk and sends nothing.
        if (dlg.ShowDialog() != true) return;

        var repo = SyncCoordinator.Instance.Repository;
        var s = SettingsService.Load();
        if (repo == null) return;
        MeetingStatusText.Text = Loc.Instance.T("pcMeetingUploading");
        Meeting? meeting = null;
        try
        {
            meeting = await new MeetingsClient(s.ServerUrl, s.SyncSecret).UploadAsync(
                path, durationSec, dlg.CompanyName, dlg.CompanyName, new List<MeetingParticipant>(), repo.DeviceId);
        }
        catch { /* reported below as not sent */ }
        MeetingStatusText.Text = Loc.Instance.T(meeting != null ? "pcMeetingSent" : "pcMeetingSendFailed");
    }
}
