/*
 * Keeps the server URL and secret set by Configure and, once both are non-blank, forwards phone
 * commands and message reads to per-call clients; until then every command returns a completed
 * false task and SmsThreadAsync an empty list, with no network call. TemplatesAsync reads
 * "prefs.json" through BlobClient, pulls out the SMS and reject-SMS template lists, and keeps them
 * in static fields for ten minutes. Any fetch or parse failure gives empty lists, and those empty
 * lists are cached like real ones.
 */
using System.Text.Json;
using PhoneCrmPc.Core.Data;

namespace PhoneCrmPc.Core.Sync;

public static class PhoneLink
{
    /// <summary>
    /// Empty defaults keep Available false until Configure supplies non-blank values.
    /// </summary>
    private static string _url = "";
    private static string _secret = "";
    /// <summary>
    /// Null means the templates were never loaded, which forces the first TemplatesAsync call to
    /// fetch.
    /// </summary>
    private static List<string>? _templates;
    private static List<string>? _rejectTemplates;
    private static DateTime _templatesAt = DateTime.MinValue;

    public static void Configure(string serverUrl, string secret)
    {
        // Null or whitespace-only input becomes empty, which turns Available off.
        _url = (serverUrl ?? "").Trim();
        _secret = (secret ?? "").Trim();
    }

    public static bool Available => _url.Length > 0 && _secret.Length > 0;

    /// <summary>
    /// A new client is built on every call, so a later Configure applies to the next command.
    /// </summary>
    private static CommandsClient? Commands() =>
        Available ? new CommandsClient(_url, _secret) : null;

    /// <summary>
    /// When unavailable, the null-conditional yields null and ?? substitutes a completed false
    /// task.
    /// </summary>
    public static Task<bool> DialAsync(string number) =>
        Commands()?.DialAsync(number) ?? Task.FromResult(false);

    public static Task<bool> SmsAsync(string number, string body) =>
        Commands()?.SmsAsync(number, body) ?? Task.FromResult(false);

    public static Task<bool> AnswerAsync(bool speaker = true) =>
        Commands()?.AnswerAsync(speaker) ?? Task.FromResult(false);

    public static Task<bool> HangupAsync() =>
        Commands()?.HangupAsync() ?? Task.FromResult(false);

    public static Task<bool> RejectAsync(string? smsBody = null) =>
        Commands()?.RejectAsync(smsBody) ?? Task.FromResult(false);

    /// <summary>Opens the contact card on the phone.</summary>
    public static Task<bool> PushCardAsync(string number, string title, string note) =>
        Commands()?.OpenContactAsync(number, title, note) ?? Task.FromResult(false);

    public static Task<bool> PullSmsThreadAsync(string number) =>
        Commands()?.PullSmsThreadAsync(number) ?? Task.FromResult(false);

    public static Task<List<MessagesClient.SmsItem>> SmsThreadAsync(string number, int limit = 100)
    {
        if (!Available)
        {
            return Task.FromResult(new List<MessagesClient.SmsItem>());
        }

        return new MessagesClient(_url, _secret).ThreadAsync(number, limit);
    }

    public static async Task<(List<string> Sms, List<string> Reject)> TemplatesAsync()
    {
        // A fetch 9 minutes old is served from the cache; at 10 minutes or more it is refetched.
        if (_templates != null
            && (DateTime.UtcNow - _templatesAt).TotalMinutes < 10)
        {
            // Returns the cached list instances themselves, so a caller that mutates them changes
            // the cache.
            return (_templates, _rejectTemplates ?? new List<string>());
        }

        var sms = new List<string>();
        var reject = new List<string>();
        try
        {
            if (Available)
            {
                var c = await new BlobClient(_url, _secret)
                    .GetStringAsync("prefs.json");
                if (c != null)
                {
                    using var d = JsonDocument.Parse(c);
                    sms = ReadStringList(d.RootElement, "sms_templates");
                    reject = ReadStringList(d.RootElement, "reject_sms_templates");
                }
            }
        }
        catch
        {
            /* offline — leave empty */
        }

        // Stored even when empty because of an offline or unconfigured state, so a failed fetch is
        // not retried for ten minutes.
        _templates = sms;
        _rejectTemplates = reject;
        _templatesAt = DateTime.UtcNow;
        return (sms, reject);
    }

    /// <summary>
    /// Accepts the value either as a JSON array or as a string holding JSON array text; for example
    /// the string "[\"a\",\" b \",3]" yields "a" and "b", because non-string and blank entries are
    /// dropped and the rest trimmed.
    /// </summary>
    private static List<string> ReadStringList(JsonElement root, string key)
    {
        var list = new List<string>();
        if (!root.TryGetProperty(key, out var prop))
        {
            return list;
        }

        try
        {
            // A null string parses as "[]"; the document exists only for string values and is
            // disposed on return.
            using var doc = prop.ValueKind == JsonValueKind.String
                ? JsonDocument.Parse(prop.GetString() ?? "[]")
                : null;
            var src = doc?.RootElement ?? prop;
            if (src.ValueKind != JsonValueKind.Array)
            {
                return list;
            }

            foreach (var t in src.EnumerateArray())
            {
                if (t.ValueKind == JsonValueKind.String)
                {
                    var tpl = t.GetString();
                    if (!string.IsNullOrWhiteSpace(tpl))
                    {
                        list.Add(tpl.Trim());
                    }
                }
            }
        }
        catch
        {
            /* skip */
        }

        return list;
    }
}
