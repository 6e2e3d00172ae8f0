using Microsoft.Win32;

namespace PhoneCrmPc;

/// <summary>
/// Registers the tel: URL protocol for the current user, so a tel: link starts the program with
/// the link as its argument (read by App.DialArg).
/// </summary>
public static class TelProtocol
{
    public static void Register()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\tel");
            key.SetValue("", "URL:tel (PhoneCrmPc)");
            key.SetValue("URL Protocol", "");
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch { /* not registered — tel: links keep their previous handler */ }
    }
}
