/*
 * Drives Reconciler through SyncClient against TestHttp, whose replies are scripted per request.
 * The first test checks what one exchange sends, how it follows hasMore into a second request, and
 * where the cursor ends up. The second test checks how each server refusal or network failure maps
 * to a SyncStatus without losing pending changes. Subscription is static, so it is reset around
 * every test.
 */
using System.Net;
using System.Text.Json;
using PhoneCrmPc.Core.Sync;

namespace PhoneCrmPc.Core.Tests;

public sealed class SyncTests : IDisposable
{
    public SyncTests() => Subscription.Reset();
    public void Dispose() => Subscription.Reset();

    [Fact]
    public async Task AnExchangeSendsPendingChangesLandsTheReplyAndAdvancesTheCursor()
    {
        var repo = RepositoryTests.NewRepo();
        var mine = RepositoryTests.AddContact(repo, "Anne Martin", "Acme");
        // Builds the remote change's clock from a time one second ahead of now, in milliseconds
        // shifted left 16 bits, so the remote change is newer than the local data. For example,
        // 1000 ms gives 1000 × 65536 = 65536000.
        var later = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 1000) << 16;
        // The reply depends on the request's since value. The first request, with "0", gets one
        // contact, cursor 5 and hasMore. Any later request gets no changes and cursor 7.
        var (http, h) = TestHttp.With(r => JsonDocument.Parse(r.Body).RootElement.GetProperty("since").GetString() == "0"
            ? (HttpStatusCode.OK, $$$"""{"changes":[{"entity":"contact","rowUuid":"r1","op":"upsert","hlc":"{{{later}}}","data":{"name":"Paul Remote","archived":false}}],"cursor":"5","hasMore":true}""")
            : (HttpStatusCode.OK, """{"changes":[],"cursor":"7"}"""));

        Assert.Equal(SyncStatus.Synced, await new Reconciler(repo, new SyncClient("https://crm.example", "k", http)).SyncOnceAsync());

        var first = JsonDocument.Parse(h.Requests[0].Body).RootElement;
        Assert.Equal(("/api/sync", "k", repo.DeviceId), (h.Requests[0].PathAndQuery, h.Requests[0].Bearer, first.GetProperty("deviceId").GetString()));
        var sent = Assert.Single(first.GetProperty("changes").EnumerateArray());
        Assert.Equal(("contact", "Acme"), (sent.GetProperty("entity").GetString(), sent.GetProperty("data").GetProperty("company").GetString()));
        // The second request continues from cursor 5 and carries no changes, because the local
        // contact was already sent in the first.
        Assert.Equal("5", JsonDocument.Parse(h.Requests[1].Body).RootElement.GetProperty("since").GetString());
        Assert.Empty(JsonDocument.Parse(h.Requests[1].Body).RootElement.GetProperty("changes").EnumerateArray());
        // The final cursor comes from the last reply, and nothing is left pending after a
        // successful exchange.
        Assert.Equal((7L, 0), (repo.GetCursor(), repo.PendingChanges(10).Count));
        Assert.Equal(["Anne Martin", "Paul Remote"], repo.GetContacts().Select(c => c.Name));
        Assert.NotNull(repo.GetContactDetail(mine));
    }

    [Fact]
    public async Task RefusalsAndOutagesGiveTheirStatusAndKeepTheChangesPending()
    {
        var repo = RepositoryTests.NewRepo();
        RepositoryTests.AddContact(repo, "Anne Martin");
        async Task<SyncStatus> Run(HttpStatusCode status, string body) =>
            await new Reconciler(repo, new SyncClient("https://crm.example", "k", TestHttp.With(_ => (status, body)).Client)).SyncOnceAsync();

        // A 402 counts as Expired only when it carries the SUBSCRIPTION_EXPIRED code. A bare 402
        // and a change without its required fields both give Error.
        Assert.Equal(SyncStatus.Expired, await Run(HttpStatusCode.PaymentRequired, """{"code":"SUBSCRIPTION_EXPIRED"}"""));
        Assert.True(Subscription.Expired);
        Assert.Equal(SyncStatus.Error, await Run(HttpStatusCode.PaymentRequired, "{}"));
        Assert.Equal(SyncStatus.Error, await Run(HttpStatusCode.OK, """{"changes":[{"entity":"contact"}]}"""));
        // Nothing is expected to listen on loopback port 9, so the connection fails and the sync
        // reports Offline.
        var offline = new Reconciler(repo, new SyncClient("http://127.0.0.1:9", "k"));
        Assert.Equal(SyncStatus.Offline, await offline.SyncOnceAsync());
        // None of the failures consumed the pending change or moved the cursor.
        Assert.Single(repo.PendingChanges(10));
        Assert.Equal(0, repo.GetCursor());
        // A successful exchange clears the expired flag and sends the pending change.
        Assert.Equal(SyncStatus.Synced, await Run(HttpStatusCode.OK, """{"changes":[]}"""));
        Assert.False(Subscription.Expired);
        Assert.Empty(repo.PendingChanges(10));
    }
}
