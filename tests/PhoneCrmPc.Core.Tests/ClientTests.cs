/*
 * Checks each HTTP client of the sync layer against a scripted handler. TestHttp.With takes a
 * function from a sent request to a status and a body, and returns an HttpClient together with a
 * recorder. The recorder's Requests list keeps each request's method, path-and-query, bearer and
 * body, in the order they were sent. Each test builds a client from a base URL, the key "k" and
 * that HttpClient, calls it, then checks two things: what went out, and how the reply was read,
 * including JSON that is partial or has the wrong types.
 */
using System.Net;
using System.Text.Json;
using PhoneCrmPc.Core.Sync;

namespace PhoneCrmPc.Core.Tests;

/// <summary>Each client against a handler: route, bearer, body, and how the reply is read.</summary>
public sealed class ClientTests : IDisposable
{
    private const string Url = "https://crm.example/";
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so Subscription.Reset
    /// runs before and after every test. Without it, a test that receives a 402 would leave
    /// Subscription.Expired set for the next test.
    /// </summary>
    public ClientTests() => Subscription.Reset();
    public void Dispose() => Subscription.Reset();

    /// <summary>
    /// Parses a recorded body as JSON so a test can check single properties whatever their order or
    /// spacing. JsonDocument.Parse throws on a body that is not JSON, so use it only on requests
    /// that carry JSON; every command in the test below does.
    /// </summary>
    private static JsonElement Body(TestHttp.Sent s) => JsonDocument.Parse(s.Body).RootElement;

    [Fact]
    public async Task BlobClientListsReadsWritesAndDeletes()
    {
        // The list request is matched first by its '?', so the other GETs fall through to the
        // 'missing' case or plain text. DELETE answers 404, and the test passing shows that
        // DeleteAsync does not throw on it.
        var (http, h) = TestHttp.With(r => r.Method.Method switch
        {
            "GET" when r.PathAndQuery.StartsWith("/api/blobs?") => (HttpStatusCode.OK, """{"keys":["photo_a.jpg",null]}"""),
            "GET" when r.PathAndQuery.Contains("missing") => (HttpStatusCode.NotFound, ""),
            "GET" => (HttpStatusCode.OK, "hello"),
            "DELETE" => (HttpStatusCode.NotFound, ""),
            _ => (HttpStatusCode.OK, "{}"),
        });
        var blobs = new BlobClient(Url, "k", http);
        // The reply lists a null among the keys and only the string key comes back. The prefix is
        // query-escaped, so '&' becomes %26.
        Assert.Equal(["photo_a.jpg"], await blobs.ListAsync("photo_&"));
        Assert.Equal("hello", await blobs.GetStringAsync("a/b"));
        // A 404 on the mp3 route gives null instead of an exception.
        Assert.Null(await blobs.GetMp3Async("missing"));
        await blobs.PutAsync("prefs.json", [1, 2]);
        await blobs.DeleteAsync("gone");
        // A key is escaped as a single path segment, so "a/b" becomes a%2Fb. GetMp3Async adds /mp3
        // after the key, while PutAsync and DeleteAsync use the bare key path.
        Assert.Equal(["/api/blobs?prefix=photo_%26", "/api/blobs/a%2Fb", "/api/blobs/missing/mp3", "/api/blobs/prefs.json", "/api/blobs/gone"],
            h.Requests.Select(r => r.PathAndQuery));
        Assert.All(h.Requests, r => Assert.Equal("k", r.Bearer));
    }

    [Fact]
    public async Task CommandsGoToThePhoneAndAFailureIsFalse()
    {
        // Only hangup is answered with 402 and SUBSCRIPTION_EXPIRED. CommandsClient turns that
        // into false and marks the subscription expired instead of throwing.
        var (http, h) = TestHttp.With(r => Body(r).GetProperty("type").GetString() == "hangup"
            ? (HttpStatusCode.PaymentRequired, """{"code":"SUBSCRIPTION_EXPIRED"}""") : (HttpStatusCode.OK, "{}"));
        var commands = new CommandsClient(Url, "k", http);
        Assert.True(await commands.DialAsync("0612345678"));
        Assert.True(await commands.AnswerAsync(speaker: false));
        // A blank reply text is dropped, so the body is just {"type":"reject"}. A real text is
        // sent as smsBody.
        Assert.True(await commands.RejectAsync("  "));
        Assert.True(await commands.RejectAsync("Je rappelle"));
        Assert.False(await commands.HangupAsync());
        Assert.True(Subscription.Expired);
        // Bodies are compared as exact strings, so property order and left-out fields both count.
        // Dial adds "to", and answer with speaker false sends nothing but its type.
        Assert.Equal(["""{"type":"dial","to":"0612345678"}""", """{"type":"answer"}""", """{"type":"reject"}""",
            """{"type":"reject","smsBody":"Je rappelle"}""", """{"type":"hangup"}"""], h.Requests.Select(r => r.Body));
        Assert.All(h.Requests, r => Assert.Equal("/api/commands", r.PathAndQuery));
        // PhoneLink is static. With an empty base URL it reports itself unavailable, dialing
        // returns false and the SMS thread comes back empty.
        PhoneLink.Configure("", "k");
        Assert.False(PhoneLink.Available);
        Assert.False(await PhoneLink.DialAsync("0600"));
        Assert.Empty(await PhoneLink.SmsThreadAsync("0600"));
    }

    [Fact]
    public async Task BookingClientSendsPartialConfigAndReadsBookingsAndInvites()
    {
        // Routes by exact path. Any other path, including the config call, gets a config in which
        // mon holds one full range and one range with only a start, and tue is a string.
        var (http, h) = TestHttp.With(r => r.PathAndQuery switch
        {
            "/api/booking/list" => (HttpStatusCode.OK, """{"bookings":[{"id":"b1","name":"Anne","startAt":"2026-12-20T09:00:00Z","endAt":"x"},{"id":"bad","startAt":""}]}"""),
            "/api/booking/invite" => (HttpStatusCode.OK, """{"url":"https://b/x","enabled":false}"""),
            "/api/booking/invites" => (HttpStatusCode.OK, """{"invites":[{"token":"t","createdAt":"2026-12-01T10:00:00Z","openedAt":"nope"}]}"""),
            _ => (HttpStatusCode.OK, """{"enabled":true,"title":"RDV","slotMinutes":45,"week":{"mon":[["09:00","12:00"],["13:00"]],"tue":"x"}}"""),
        });
        var booking = new BookingClient(Url, "k", http);
        // Only the keys given are sent, so the body is exactly {"title":"RDV"}.
        var config = await booking.SetConfigAsync(new Dictionary<string, object?> { ["title"] = "RDV" });
        Assert.Equal("""{"title":"RDV"}""", h.Requests[0].Body);
        // leadHours is missing from the reply and reads as 24. In mon, ["13:00"] has no end and is
        // dropped, which leaves one range. tue is not an array, so it is left out of Week
        // altogether.
        Assert.Equal((true, 45, 24, 1), (config.Enabled, config.SlotMinutes, config.LeadHours, config.Week["mon"].Count));
        Assert.False(config.Week.ContainsKey("tue"));
        // The second booking has an empty startAt and is skipped. The first is kept even though
        // its endAt is unreadable.
        Assert.Equal("b1", Assert.Single(await booking.ListAsync()).Id);
        // The phone is trimmed to "0600" and the blank last argument is left out of the body. The
        // reply's url and enabled come back as a pair.
        Assert.Equal(("https://b/x", false), await booking.CreateInviteAsync("12", "Anne", " 0600 ", " "));
        Assert.Equal("""{"contactId":"12","name":"Anne","phone":"0600"}""", h.Requests[2].Body);
        var invite = Assert.Single(await booking.InvitesAsync());
        // "nope" is not a date, so OpenedAt reads as null while the token is kept.
        Assert.Equal(("t", null), (invite.Token, invite.OpenedAt));
    }

    [Fact]
    public async Task CaldavLinkSendsCredentialsInTheBodyAndSurfacesTheRefusal()
    {
        // connect answers 400 with a message, and any other path, such as status, answers as
        // linked.
        var (http, h) = TestHttp.With(r => r.PathAndQuery.EndsWith("connect")
            ? (HttpStatusCode.BadRequest, """{"message":"mauvais mot de passe"}""")
            : (HttpStatusCode.OK, """{"linked":true,"url":"https://cal","status":"ok"}"""));
        var caldav = new CaldavClient(Url, "k", http);
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => caldav.ConnectAsync("https://cal", "me", "pw"));
        // The exception carries the server's message text, not a generic status text.
        Assert.Equal("mauvais mot de passe", ex.Message);
        Assert.Equal("/api/integrations/caldav/connect", h.Requests[0].PathAndQuery);
        // The password travels in the JSON body and never in the URL.
        Assert.Equal("pw", Body(h.Requests[0]).GetProperty("password").GetString());
        Assert.Equal((true, "ok"), ((await caldav.StatusAsync()).Linked, (await caldav.StatusAsync()).Status));
    }

    [Fact]
    public async Task DeepLookupReadsCoordinatesAndReverseResults()
    {
        // The inverse path answers with an owner. Other paths answer with coordinates that include
        // a blank phone and a source that is a bare number.
        var (http, h) = TestHttp.With(r => r.PathAndQuery.EndsWith("inverse")
            ? (HttpStatusCode.OK, """{"resultat":{"titulaire":{"valeur":"Anne Martin","source":"crm"},"confiance":0.9}}""")
            : (HttpStatusCode.OK, """{"resultat":{"telephones":[{"numero":"0600","libelle":"mobile","source":"s"},{"numero":" "}],"adresse":{"valeur":"1 rue X"}},"sources":[{"url":"u","title":"t","kind":"web"},3]}"""));
        var lookup = new DeepLookupClient(Url, "k", http);
        // The blank second argument is left out of the body and role is added under its own name.
        var found = await lookup.FindCoordinatesAsync("Anne", " ", role: "CEO");
        Assert.Equal("""{"name":"Anne","role":"CEO"}""", h.Requests[0].Body);
        // Of the two phones, only the one with a non-blank number survives. Of the two sources,
        // only the object is kept. The address's valeur becomes Address.Value.
        Assert.Equal(("0600", "mobile", "1 rue X", 1), (found.Phones.Single().Value, found.Phones[0].Label, found.Address!.Value, found.Sources.Count));
        var who = await lookup.ReverseAsync("0600");
        // The reply has no type, so Type reads "inconnu". confiance becomes Confidence, and
        // Identified is true for this reply.
        Assert.Equal(("Anne Martin", "inconnu", 0.9, true), (who.Owner!.Value, who.Type, who.Confidence, who.Identified));
        // An empty JSON object parses to an empty result instead of throwing.
        Assert.True(DeepLookupClient.ParseCoordinates("{}").IsEmpty);
    }

    [Fact]
    public async Task EnrichmentFlattensSuggestionsAndStreamsProgress()
    {
        // The same result serves both calls. It mixes a field with a confidence, a blank field,
        // one article, two news items (the second with a date) and two relatives (the second with
        // no relation).
        const string result = """{"model":"m","tookMs":12,"suggestions":{"role_contact":{"valeur":"CEO","confiance":0.9},"secteur":{"valeur":" "},"articles":[{"titre":"A","source":"s1"}],"actualites":[{"titre":"A again","source":"s1"},{"titre":"B","date":"2026"}],"proches":[{"nom":"Léa","relation":"fille"},{"nom":"X"}]}}""";
        // The stream path replies as server-sent events, each ended by a blank line: an event line
        // with no data, then a source event, then a result event that wraps the same JSON.
        var (http, h) = TestHttp.With(r => r.PathAndQuery.EndsWith("stream")
            ? (HttpStatusCode.OK, "event: x\ndata: {\"type\":\"source\",\"kind\":\"web\",\"title\":\"T\"}\n\ndata: {\"type\":\"result\",\"result\":" + result + "}\n\n")
            : (HttpStatusCode.OK, result));
        var client = new EnrichmentClient(Url, "k", http);
        var input = new EnrichInput("Anne", "Acme", "0600", "a@acme.fr", "CEO");
        var r = await client.EnrichAsync(input, new Dictionary<string, bool> { ["web"] = true });
        // Flattening gives four suggestions. The blank secteur is dropped, and only one news item
        // and one relative remain.
        Assert.Equal(["Rôle du contact", "Article", "Actualité", "Proche"], r.Suggestions.Select(s => s.Label));
        // role_contact targets job_title, a news item with a date reads as its title followed by
        // the date in parentheses, and a relative targets person.
        Assert.Equal(("job_title", "B (2026)", "person"), (r.Suggestions[0].Target, r.Suggestions[2].Value, r.Suggestions[3].Target));
        var body = Body(h.Requests[0]);
        // The plain call posts to /api/enrich with the role and the source switches as a nested
        // object.
        Assert.Equal(("/api/enrich", "CEO", true), (h.Requests[0].PathAndQuery, body.GetProperty("role").GetString(), body.GetProperty("sources").GetProperty("web").GetBoolean()));
        var progress = new List<EnrichProgress>();
        var streamed = await client.EnrichStreamAsync(input, new Dictionary<string, bool>(), progress.Add);
        // The streamed call builds its result from the result event, and calls the progress
        // callback once, for the source event, whose kind becomes KindOrPhase.
        Assert.Equal((4, "web"), (streamed.Suggestions.Count, Assert.Single(progress).KindOrPhase));
    }

    [Fact]
    public async Task MeetingsUploadTheAudioThenCreateTheMeeting()
    {
        // A real three-byte file, because the upload reads it from disk and sends its size.
        var audio = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".m4a");
        File.WriteAllBytes(audio, [1, 2, 3]);
        // access answers not-allowed with reason inactive, meeting creation answers a full
        // meeting, and any other path, such as the blob upload, answers {}.
        var (http, h) = TestHttp.With(r => r.PathAndQuery switch
        {
            "/api/meetings/access" => (HttpStatusCode.OK, """{"allowed":false,"reason":"inactive"}"""),
            "/api/meetings" => (HttpStatusCode.OK, """{"id":"m1","state":"queued","participants":[{"nom":"Anne","contactUuid":"u1"}],"transcript":[{"start":0,"end":1.5,"text":"Bonjour","speaker":"A"}],"speakers":[{"cle":"A","nom":"Anne","auto":true,"tours":2}],"summary":{"resume":"ok","engagements":[{"qui":"Anne","quoi":"devis"}]}}"""),
            _ => (HttpStatusCode.OK, "{}"),
        });
        var meetings = new MeetingsClient(Url, "k", http);
        // A refusal with reason "inactive" reads as NeverActivated.
        Assert.True((await meetings.AccessAsync()).NeverActivated);
        var m = (await meetings.UploadAsync(audio, 90, "Réunion", "Acme", [new MeetingParticipant("Anne", "u1")], "dev1"))!;
        // Requests go access, then blob, then creation. The audio is stored under a
        // meeting_<digits>.m4a key before the meeting that refers to it is created.
        Assert.Matches("^/api/blobs/meeting_[0-9]+\\.m4a$", h.Requests[1].PathAndQuery);
        var create = Body(h.Requests[2]);
        // blobSize is the file's byte count, 3 here, and each participant carries its contact
        // uuid.
        Assert.Equal((3, "Acme", "u1"), (create.GetProperty("blobSize").GetInt32(), create.GetProperty("companyName").GetString(),
            create.GetProperty("participants")[0].GetProperty("contactUuid").GetString()));
        // The state "queued" counts as working. Transcript, speakers and summary are read from
        // their French-keyed JSON.
        Assert.Equal(("m1", true, "A", 2, "devis"), (m.Id, m.IsWorking, m.Transcript[0].Speaker, m.Speakers[0].Tours, m.Summary!.Engagements[0].Quoi));
        // ParseVoices reads a bare array and skips the element that is not an object. An
        // unreadable updatedAt becomes null.
        var voices = MeetingsClient.ParseVoices("""[{"id":"v","label":"Anne","samples":3,"updatedAt":"bad"},1]""");
        Assert.Equal(("v", 3, null), (voices.Single().Id, voices[0].Samples, voices[0].UpdatedAt));
    }

    [Fact]
    public async Task MeetingsRefusalsAreReportedNotThrown()
    {
        // Every request gets 402 with SUBSCRIPTION_EXPIRED.
        var (http, _) = TestHttp.With(_ => (HttpStatusCode.PaymentRequired, """{"code":"SUBSCRIPTION_EXPIRED"}"""));
        var meetings = new MeetingsClient(Url, "k", http);
        // Each refusal comes back as a value: ActivateAsync returns the shared
        // MeetingAccess.Unknown instance, ListVoicesAsync null, ListAsync an empty list and
        // UploadAsync null.
        Assert.Same(MeetingAccess.Unknown, await meetings.ActivateAsync());
        Assert.Null(await meetings.ListVoicesAsync());
        Assert.Empty(await meetings.ListAsync());
        // GetTempFileName creates an empty file, so the upload has a real path to open before it
        // is refused.
        var audio = Path.GetTempFileName();
        Assert.Null(await meetings.UploadAsync(audio, 10, "t", "c", [], "d"));
    }

    [Fact]
    public async Task SpamReputationSendsSaltedHashesAndReadsCounts()
    {
        // The hash is 64 lowercase hex digits. The international and national forms of one number
        // hash differently, so the hash does not match them to each other.
        var hash = SpamReputationClient.Hash("33612345678");
        Assert.Matches("^[0-9a-f]{64}$", hash);
        Assert.NotEqual(hash, SpamReputationClient.Hash("0612345678"));
        // In the $$$ raw string, {{{hash}}} inserts the hash as a key. "x":"y" is an entry whose
        // count is not a number.
        var (http, h) = TestHttp.With(_ => (HttpStatusCode.OK, $$$"""{"counts":{"{{{hash}}}":4,"x":"y"}}"""));
        var spam = new SpamReputationClient(Url, "k", http);
        // An empty list returns an empty map without sending a request.
        Assert.Empty(await spam.LookupAsync([]));
        Assert.Empty(h.Requests);
        // The numeric count is read for the hash despite the malformed entry next to it.
        Assert.Equal(4, (await spam.LookupAsync([hash]))[hash]);
        await spam.SyncAsync([hash]);
        Assert.Equal(["/api/spam/lookup", "/api/spam/sync"], h.Requests.Select(r => r.PathAndQuery));
    }

    [Fact]
    public async Task MessagesClientReadsTheSmsThread()
    {
        var (http, h) = TestHttp.With(_ => (HttpStatusCode.OK, """{"messages":[{"number":"+33600","body":"Salut","incoming":true,"at":1700000000000}]}"""));
        var sms = Assert.Single(await new MessagesClient(Url, "k", http).ThreadAsync("+33 6 00", 20));
        // The number is query-escaped, with '+' as %2B and spaces as %20, and the limit follows as
        // a second parameter.
        Assert.Equal(("/api/messages/thread?number=%2B33%206%2000&limit=20", "k"), (h.Requests[0].PathAndQuery, h.Requests[0].Bearer));
        // "at" is read as a 64-bit count of milliseconds.
        Assert.Equal(("Salut", true, 1700000000000L), (sms.Body, sms.Incoming, sms.At));
    }

    [Fact]
    public async Task VeilleClientReadsTheFeedRunsAndDeletes()
    {
        // GET returns one object item and one string. DELETE answers 404, and any other method
        // gets {}.
        var (http, h) = TestHttp.With(r => r.Method == HttpMethod.Get
            ? (HttpStatusCode.OK, """{"items":[{"id":7,"entityKind":"company","entity":"Acme","title":"Acme lève 2 M€","url":"https://n/1","source":"Les Échos","date":"2026-12-01"},"x"]}""")
            : r.Method == HttpMethod.Delete ? (HttpStatusCode.NotFound, "") : (HttpStatusCode.OK, "{}"));
        var veille = new VeilleClient(Url, "k", http);
        var item = Assert.Single(await veille.FetchFeedAsync());
        // Record equality compares all seven fields, so every field must be read into its own
        // slot.
        Assert.Equal(new VeilleFeedItem(7, "company", "Acme", "Acme lève 2 M€", "https://n/1", "Les Échos", "2026-12-01"), item);
        await veille.RunAsync();
        // The 404 on delete does not throw here, unlike the 500 in the next test.
        await veille.DeleteItemAsync(7);
        Assert.Equal(["GET /api/veille/feed", "POST /api/veille/run", "DELETE /api/veille/items/7"],
            h.Requests.Select(r => $"{r.Method} {r.PathAndQuery}"));
        Assert.All(h.Requests, r => Assert.Equal("k", r.Bearer));
    }

    [Fact]
    public async Task VeilleClientFailuresThrow()
    {
        var (http, _) = TestHttp.With(_ => (HttpStatusCode.InternalServerError, ""));
        var veille = new VeilleClient(Url, "k", http);
        // A 500 makes each of the three calls throw HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => veille.FetchFeedAsync());
        await Assert.ThrowsAsync<HttpRequestException>(() => veille.RunAsync());
        await Assert.ThrowsAsync<HttpRequestException>(() => veille.DeleteItemAsync(1));
    }

    [Fact]
    public async Task LinkedInClientReadsTheProfileAndThrowsWithTheStatus()
    {
        // Only the text "fail" is refused with 402.
        var (http, h) = TestHttp.With(r => Body(r).GetProperty("text").GetString() == "fail"
            ? (HttpStatusCode.PaymentRequired, """{"code":"SUBSCRIPTION_EXPIRED"}""")
            : (HttpStatusCode.OK, """{"fullName":" Anne Martin ","poste":"CEO","entreprise":"Acme","experiences":[{"poste":"CTO","entreprise":"Beta","periode":"2019"},"x"],"formations":[{"diplome":"MBA"}],"competences":["Vente"," ",3]}"""));
        var client = new LinkedInClient(Url, "k", http);
        var p = await client.ParseAsync("Anne Martin\nCEO chez Acme", "Anne");
        Assert.Equal(("/api/linkedin/parse", "k", "Anne"), (h.Requests[0].PathAndQuery, h.Requests[0].Bearer, Body(h.Requests[0]).GetProperty("hint").GetString()));
        // fullName is trimmed, a missing email reads as an empty string, and the experience that
        // is not an object is dropped.
        Assert.Equal(("Anne Martin", "CEO", "Acme", "", "Beta", "MBA"), (p.FullName, p.Poste, p.Entreprise, p.Email, p.Experiences.Single().Entreprise, p.Formations.Single().Diplome));
        // Only non-blank strings are kept: " " and the number 3 are dropped.
        Assert.Equal(["Vente"], p.Competences);
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => client.ParseAsync("fail", null));
        // Unlike CommandsClient, this client throws on the refusal, with the status code on the
        // exception, and still marks the subscription expired.
        Assert.Equal(HttpStatusCode.PaymentRequired, ex.StatusCode);
        Assert.True(Subscription.Expired);
    }
}
