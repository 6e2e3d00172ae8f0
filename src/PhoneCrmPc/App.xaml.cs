using System.IO;
using System.Windows;
using PhoneCrmPc.Core;
using PhoneCrmPc.Localization;

namespace PhoneCrmPc;

public partial class App : Application
{
    private const string InstanceName = "Elririx.Desktop.Instance";
    private const string ShowEventName = "Elririx.Desktop.Show";

    private System.Threading.Mutex? _instanceMutex;
    private System.Threading.EventWaitHandle? _showSignal;
    private System.Windows.Forms.NotifyIcon? _tray;
    private bool _reallyExit;
    private LinkedInReceiver? _linkedInReceiver;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The named mutex is held for the whole process life; "first" is false when another
        // instance already owns the name, so this launch only forwards its request.
        _instanceMutex = new System.Threading.Mutex(true, InstanceName, out var first);
        if (!first)
        {
            // Already running → hand "--dial …" or "tel:" over to the primary instance.
            var req = DialArg(e.Args);
            if (req != null)
            {
                try
                {
                    // The request goes through a file because the show event carries no payload;
                    // the primary reads and deletes it after the event fires.
                    System.IO.Directory.CreateDirectory(SettingsService.Dir);
                    System.IO.File.WriteAllText(PendingDialFile, req);
                }
                catch { }
            }
            // Opening the event fails if the primary has not created it yet; the primary then
            // reads the request file once its listener has started.
            try { System.Threading.EventWaitHandle.OpenExisting(ShowEventName).Set(); } catch { }
            Shutdown();
            return;
        }

        base.OnStartup(e);

        var startMinimized = e.Args.Any(a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase));

        var settings = SettingsService.Load();
        // Language must be set before MainWindow is constructed so its bindings pick up the chosen
        // strings.
        Loc.Instance.SetLanguage(settings.Language);        // before any window loads
        NameSort.CurrentOrder = settings.NameSortOrder;

        var win = new MainWindow();
        MainWindow = win;
        ThemeService.Apply(settings.Theme);
        FontScaleService.Apply(settings.FontScale);
        // DataContext is set before Initialize so the window already observes the coordinator when
        // sync starts.
        win.DataContext = SyncCoordinator.Instance;

        // Initialize the sync engine(s).
        SyncCoordinator.Instance.Initialize();

        // KeepPhoneLinkActive → tray icon (closing the window hides it to the tray,
        // tray "Quit" exits for real).
        if (settings.KeepPhoneLinkActive)
            EnableTray();

        if (!startMinimized) win.Show();
        StartShowListener();
        DrainPendingDial();
        StartLinkedInReceiver();
        AppToasts.Init();
        TelProtocol.Register();
        var arg = DialArg(e.Args);
        if (arg != null) DialFromArg(arg);
    }

    private static string PendingDialFile => System.IO.Path.Combine(SettingsService.Dir, "pending-dial.txt");

    /// <summary>The dial request from a "--dial &lt;token&gt;" pair or a tel: argument.</summary>
    private static string? DialArg(string[] args)
    {
        // A trailing "--dial" with no following token is ignored and the tel: fallback is tried
        // instead.
        for (int i = 0; i < args.Length; i++)
            if (args[i].Equals("--dial", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                return args[i + 1];
        return args.FirstOrDefault(a => a.StartsWith("tel:", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Click-to-call: normalize the token and place the call over PhoneLink.
    /// Runs in the primary instance, from its own launch arguments or from a request
    /// handed over by a second launch.</summary>
    public void DialFromArg(string raw)
    {
        var token = raw.Trim();
        if (token.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) token = token[4..];
        // Unescaping turns "%2B33..." back into "+33..."; an empty result after trimming places no
        // call.
        token = Uri.UnescapeDataString(token).Trim();
        if (token.Length == 0) return;
        // The continuation runs on a pool thread, so the window update is marshalled back to the
        // dispatcher; a faulted dial reports as not sent.
        _ = Core.Sync.PhoneLink.DialAsync(token).ContinueWith(t =>
            Dispatcher.BeginInvoke(new Action(() =>
                (MainWindow as MainWindow)?.NotifyPhoneCommand(t.IsCompletedSuccessfully && t.Result, "pcLinkCallSent", token))));
    }

    /// <summary>Consume a pending request written by a second instance.</summary>
    private void DrainPendingDial()
    {
        string? req = null;
        try
        {
            if (System.IO.File.Exists(PendingDialFile))
            {
                req = System.IO.File.ReadAllText(PendingDialFile).Trim();
                // Deleting right after reading keeps one handed-over request from being dialled
                // twice on a later show signal.
                System.IO.File.Delete(PendingDialFile);
            }
        }
        catch { }
        if (!string.IsNullOrWhiteSpace(req)) DialFromArg(req);
    }

    /// <summary>Listen for content captured from LinkedIn and hand it to the Contacts
    /// "Add from LinkedIn" panel. The window is shown first.</summary>
    private void StartLinkedInReceiver()
    {
        try
        {
            _linkedInReceiver = new LinkedInReceiver
            {
                Received = (url, title, text) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    ShowMainWindow();
                    // The URL (when known) followed by the post body.
                    NavRequest.LinkedInText = string.IsNullOrWhiteSpace(url) ? text : url + "\n\n" + text;
                    NavRequest.LinkedInHint = CleanLinkedInTitle(title);
                    NavRequest.LinkedInOnOpen = true;
                    (MainWindow as MainWindow)?.ShowContacts();
                })),
            };
            _linkedInReceiver.Start();
        }
        catch { /* receiver couldn't start — the app runs without it */ }
    }

    /// <summary>"Name | LinkedIn" → "Name" — best-effort contact hint.</summary>
    private static string? CleanLinkedInTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title)) return null;
        var name = title.Trim();
        // Strip a leading "(3)"-style unread count that tabs sometimes carry.
        while (name.StartsWith("(", StringComparison.Ordinal) && name.IndexOf(')') is var j && j >= 0)
            name = name[(j + 1)..].TrimStart();
        var cut = name.IndexOf('|');                    // "Name | LinkedIn" / "Name | Headline"
        if (cut >= 0) name = name[..cut];
        // Applied after the "|" cut, so "Name - Title | LinkedIn" yields "Name".
        cut = name.IndexOf(" - ", StringComparison.Ordinal);   // "Name - LinkedIn"
        if (cut >= 0) name = name[..cut];
        name = name.Trim();
        return name.Length == 0 ? null : name;
    }

    /// <summary>A second launch pops the running tray instance open instead of just exiting.</summary>
    private void StartShowListener()
    {
        // AutoReset means each Set from a second launch wakes the loop exactly once.
        _showSignal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ShowEventName);
        new System.Threading.Thread(() =>
        {
            while (_showSignal.WaitOne())
                Dispatcher.Invoke(() => { ShowMainWindow(); DrainPendingDial(); });
        }) { IsBackground = true, Name = "ShowListener" }.Start();
    }

    /// <summary>Bring the main window to the foreground (second instance, tray "Open",
    /// toast activation).</summary>
    public void ShowMainWindow()
    {
        if (MainWindow is not { } w) return;
        w.Show();
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Activate();
        // Toggling Topmost forces the window above others when Activate alone is refused focus.
        w.Topmost = true;          // the usual WPF can't-steal-focus dance
        w.Topmost = false;
    }

    /// <summary>Settings toggle "PC remains in the phone link". ON → start with Windows and
    /// keep running in the tray while the window is closed; OFF → restore normal behavior.</summary>
    public void SetBackgroundLink(bool on)
    {
        if (on) { StartupRegistry.Register(); EnableTray(); }
        else { StartupRegistry.Unregister(); DisableTray(); }
    }

    private void EnableTray()
    {
        // Keep the app (not just the window) alive when the window is closed.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Subscribed on every call, so enabling twice adds the handler twice; DisableTray removes
        // only one.
        if (MainWindow != null)
            MainWindow.Closing += OnMainWindowClosingToTray;

        // The tray icon is built once; later calls only reapply shutdown mode and the closing
        // hook.
        if (_tray != null) return;
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Visible = true,
            // Assets/app.ico embedded as a resource; SystemIcons.Application if missing.
            Icon = LoadTrayIcon(),
            Text = Loc.Instance.T("pcTrayTooltip"),
        };
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add(Loc.Instance.T("pcTrayOpen"), null, (_, _) => ShowMainWindow());
        // The flag must be set before Shutdown so the closing handler lets the window close.
        menu.Items.Add(Loc.Instance.T("pcTrayQuit"), null, (_, _) => { _reallyExit = true; Shutdown(); });
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowMainWindow();
    }

    private void DisableTray()
    {
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        if (MainWindow != null)
            MainWindow.Closing -= OnMainWindowClosingToTray;
        _tray?.Dispose();
        _tray = null;
    }

    private void OnMainWindowClosingToTray(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Without the flag every close, including shutdown, would be cancelled and the app could
        // not exit from the tray.
        if (_reallyExit) return;                 // tray "Quit" → close normally
        e.Cancel = true;                         // closing the window only hides it to the tray
        (sender as Window)?.Hide();
    }

    /// <summary>The tray icon: embedded resource Assets/app.ico
    /// (pack://application:,,,/Assets/app.ico), with SystemIcons.Application as fallback.</summary>
    private static System.Drawing.Icon LoadTrayIcon()
    {
        try
        {
            var info = GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico"));
            if (info?.Stream != null) return new System.Drawing.Icon(info.Stream);
        }
        catch { }
        return System.Drawing.SystemIcons.Application;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _linkedInReceiver?.Dispose();
        _tray?.Dispose();                 // else the tray icon lingers after a tray "Quit"
        // (the show-listener's blocked WaitOne dies with the process)
        try { _instanceMutex?.ReleaseMutex(); } catch { }
        base.OnExit(e);
    }
}
