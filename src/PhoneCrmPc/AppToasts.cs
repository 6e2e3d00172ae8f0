using Microsoft.Toolkit.Uwp.Notifications;

namespace PhoneCrmPc;

/// <summary>Toast notifications: a desktop alert on incoming calls and on intelligence news.</summary>
public static class AppToasts
{
    private static bool _wired;

    /// <summary>Wire toast activation (the user clicking a notification) — call once at startup.</summary>
    public static void Init()
    {
        // Guards against adding a second activation handler, which would open the target screen
        // twice per click.
        if (_wired) return;
        _wired = true;
        try
        {
            ToastNotificationManagerCompat.OnActivated += args => System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                var action = "";
                // A missing or unparsable argument leaves action empty, so the click only brings
                // the window forward.
                try { action = ToastArguments.Parse(args.Argument).TryGetValue("action", out var v) ? v : ""; } catch { }
                (System.Windows.Application.Current as App)?.ShowMainWindow();
                var main = System.Windows.Application.Current?.MainWindow as MainWindow;
                if (action == "call") main?.ShowCall();
                else if (action == "news") main?.ShowVeille();
            });
        }
        catch { /* toast plumbing unavailable → toasts simply don't show */ }
    }

    /// <summary>A call arrived — desktop popup opening the call screen ("call" argument).</summary>
    public static void IncomingCall(string? name, string number, string? company)
    {
        try
        {
            // With no name the number appears on both lines unless a company is known.
            var who = string.IsNullOrWhiteSpace(name) ? number : name;   // named only when known, else the number
            var secondLine = string.IsNullOrWhiteSpace(company) ? number : company;
            new ToastContentBuilder()
                .AddArgument("action", "call")
                .AddText("☎ " + who)
                .AddText(secondLine)
                .Show(t => { t.Tag = "call"; t.Group = "elririx"; });
        }
        catch { }
    }

    /// <summary>New intelligence items — desktop popup opening the intelligence screen ("news" argument).</summary>
    public static void News(string title, string body)
    {
        try
        {
            // The "news" tag likewise keeps only the latest news toast visible.
            new ToastContentBuilder()
                .AddArgument("action", "news")
                .AddText(title)
                .AddText(body)
                .Show(t => { t.Tag = "news"; t.Group = "elririx"; });
        }
        catch { }
    }
}
