/*
 * Checks three things: that settings survive a save and reload, that the extension pairing token
 * is created once and checked leniently, and that the LinkedIn receiver accepts paired posts over
 * loopback HTTP. All three tests use the same settings file under SettingsService.Dir, so one
 * test's writes are visible to the next.
 */
using System.Net;
using System.Text;

namespace PhoneCrmPc.Core.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void SettingsRoundTripAndTheExtensionTokenIsMadeOnce()
    {
        var s = SettingsService.Load();
        s.ServerUrl = "https://crm.example";
        s.EnrichmentSources.Pappers = true;
        s.EnrichmentMinConfidence = 0.6;
        // Blanking the saved token makes GetOrCreate below generate a new one instead of reusing
        // one left from an earlier run.
        s.ExtensionToken = "";
        SettingsService.Save(s);
        var back = SettingsService.Load();
        Assert.Equal(("https://crm.example", true, 0.6), (back.ServerUrl, back.EnrichmentSources.Pappers, back.EnrichmentMinConfidence));

        var token = ExtensionPairing.GetOrCreate();
        // The token is two groups of four characters. The class leaves out 0, 1, I, L and O.
        Assert.Matches("^[2-9A-HJKMNP-Z]{4}-[2-9A-HJKMNP-Z]{4}$", token);
        Assert.Equal(token, ExtensionPairing.GetOrCreate());
        // IsValid must accept the token in lower case, with a leading space and with a space in
        // place of the dash.
        Assert.True(ExtensionPairing.IsValid(" " + token.ToLowerInvariant().Replace("-", " ")));
        Assert.False(ExtensionPairing.IsValid("ABCD-EFGH"));
        Assert.False(ExtensionPairing.IsValid(null));
        // Creating the token must not overwrite the other settings saved above.
        Assert.Equal("https://crm.example", SettingsService.Load().ServerUrl);
    }

    [Fact]
    public void BrokenSettingsFileGivesDefaults()
    {
        Directory.CreateDirectory(SettingsService.Dir);
        // A malformed file must give the defaults, not an exception.
        File.WriteAllText(Path.Combine(SettingsService.Dir, "settings.json"), "{ not json");
        var s = SettingsService.Load();
        Assert.Equal(("System", 0.80, true), (s.Theme, s.EnrichmentMinConfidence, s.EnrichmentSources.Registre));
        File.WriteAllText(Path.Combine(SettingsService.Dir, "settings.json"), """{"FontScale":1.25}""");
        // A file holding only FontScale keeps that value, and the missing fields fall back to
        // their defaults.
        Assert.Equal((1.25, "first"), (SettingsService.Load().FontScale, SettingsService.Load().NameSortOrder));
    }

    [Fact]
    public async Task LinkedInReceiverTakesPairedTextOnItsLoopbackPort()
    {
        var token = ExtensionPairing.GetOrCreate();
        using var receiver = new LinkedInReceiver();
        var got = new TaskCompletionSource<(string, string, string)>();
        receiver.Received = (url, title, text) => got.TrySetResult((url, title, text));
        receiver.Start();
        // The receiver binds one of a fixed list of candidate ports, not an arbitrary one.
        Assert.Contains(receiver.Port!.Value, LinkedInReceiver.Ports);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{receiver.Port}") };
        Task<HttpResponseMessage> Post(string json, string path = "/linkedin") =>
            http.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"));

        // The accented characters and Œ check that the body is decoded as UTF-8.
        var ok = await Post($$"""{"url":"https://www.linkedin.com/in/x","title":"Chloé | LinkedIn","text":"Chloé Œuvre","token":"{{token}}"}""");
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        Assert.Equal(("https://www.linkedin.com/in/x", "Chloé | LinkedIn", "Chloé Œuvre"), await got.Task.WaitAsync(TimeSpan.FromSeconds(5)));

        // Each refusal has its own status: a wrong token gives 403, blank text or bad JSON gives
        // 400, and an unknown path gives 404.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("""{"text":"x","token":"WRONG-TOKN"}""")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post($$"""{"text":"  ","token":"{{token}}"}""")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("{bad")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Post("{}", "/other")).StatusCode);
    }
}
