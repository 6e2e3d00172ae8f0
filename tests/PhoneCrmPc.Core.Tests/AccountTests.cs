/*
 * Tests for the client's account and subscription state. AccountsClient sends requests through a
 * fake HTTP handler that records them; the status it reads goes into the static Subscription,
 * whose banner is checked at a fixed time. HTTP responses passed to Subscription.NoteResponse then
 * set or clear the expired flag and raise Changed.
 */
using System.Net;
using PhoneCrmPc.Core.Sync;

namespace PhoneCrmPc.Core.Tests;

public sealed class AccountTests : IDisposable
{
    /// <summary>
    /// Subscription is static, so it is reset before and after each test to keep one test's status
    /// from leaking into the next.
    /// </summary>
    public AccountTests() => Subscription.Reset();
    public void Dispose() => Subscription.Reset();

    [Fact]
    public async Task StatusFromTheServerDrivesTheBannerAndA402ExpiredFlipsIt()
    {
        var now = new DateTimeOffset(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);
        // accessUntil is ten days and one minute after now, yet the banner is expected to show 11
        // rather than the daysLeft of 10.
        var (http, sent) = TestHttp.With(_ => (HttpStatusCode.OK,
            $$"""{"email":"a@b.fr","status":"active","accessUntil":"{{now.AddDays(10).AddMinutes(1):O}}","daysLeft":10}"""));
        var status = await new AccountsClient("https://crm.example/", "s3cret", http).StatusAsync();
        Assert.Equal(("/api/accounts/status", "s3cret"), (sent.Requests[0].PathAndQuery, sent.Requests[0].Bearer));
        Subscription.SetStatus(status!);
        Assert.Equal((SubscriptionBannerLevel.ExpiresSoon, 11), Subscription.Banner(now));

        var changes = 0;
        void Count() => changes++;
        Subscription.Changed += Count;
        try
        {
            // Only a 402 whose code is SUBSCRIPTION_EXPIRED counts; a repeat still returns true.
            Assert.False(Subscription.NoteResponse(402, """{"code":"OTHER"}"""));
            Assert.True(Subscription.NoteResponse(402, """{"code":"SUBSCRIPTION_EXPIRED"}"""));
            Assert.True(Subscription.NoteResponse(402, """{"code":"SUBSCRIPTION_EXPIRED"}"""));
            Assert.Equal((SubscriptionBannerLevel.Expired, 0), Subscription.Banner(now));
            // A 500 leaves the expired flag as it was, while the 200 below clears it and the
            // banner falls back to the stored status.
            Assert.False(Subscription.NoteResponse(500, null));
            Assert.True(Subscription.Expired);
            Assert.False(Subscription.NoteResponse(200, null));
            Assert.Equal(SubscriptionBannerLevel.ExpiresSoon, Subscription.Banner(now).Level);
            // Two changes: one for becoming expired and one for clearing it, so the repeated 402
            // raised no event.
            Assert.Equal(2, changes);
        }
        finally { Subscription.Changed -= Count; }
    }

    [Fact]
    public void StatusPhasesAndDatesGiveTheirBanner()
    {
        var now = DateTimeOffset.Now;
        Assert.Equal(SubscriptionBannerLevel.None, AccountStatus.FromJson("""{"status":"active"}""")!.BannerAt(now).Level);
        Assert.Equal((SubscriptionBannerLevel.None, 31),
            new AccountStatus { AccessUntil = now.AddDays(31), DaysLeft = 31 }.BannerAt(now));
        Assert.Equal((SubscriptionBannerLevel.Grace, 3),
            new AccountStatus { AccessUntil = now.AddDays(-1), GraceUntil = now.AddDays(3), DaysLeft = 0 }.BannerAt(now));
        Assert.Equal((SubscriptionBannerLevel.Expired, 0), new AccountStatus { DaysLeft = 0 }.BannerAt(now));
        Assert.Null(AccountStatus.FromJson("not json"));
        // A fractional daysLeft makes the whole status unreadable.
        Assert.Null(AccountStatus.FromJson("""{"daysLeft":1.5}"""));

        var cached = AccountStatus.FromJson(new AccountStatus { Phase = "expired", DaysLeft = 0, AccessUntil = now.AddDays(-2) }.ToJson())!;
        Subscription.SetStatus(cached);
        Assert.True(Subscription.Expired);
        // The cached phase is "expired", so the banner stays Expired even when restored with
        // expired set to false.
        Subscription.Restore(cached, expired: false);
        Assert.Equal(SubscriptionBannerLevel.Expired, Subscription.Banner(now).Level);
    }

    [Fact]
    public async Task AccountsClientReadsUsageAndGetsNoPaymentPageOnRefusal()
    {
        // Any path other than these two gets 403, so AdoptAsync and StatusAsync below are expected
        // to return null.
        var (http, sent) = TestHttp.With(r => r.PathAndQuery switch
        {
            "/api/accounts/usage" => (HttpStatusCode.OK, """{"tier":"pro","quotas":{"devices":3},"usage":{"devices":2},"payments":[{"amountCents":990,"label":"1 an"}]}"""),
            "/api/billing/checkout" => (HttpStatusCode.PaymentRequired, "{}"),
            _ => (HttpStatusCode.Forbidden, "{}"),
        });
        var client = new AccountsClient("https://crm.example", "k", http);
        var usage = (await client.UsageAsync())!;
        Assert.Equal((true, 3, 2, "1 an"), (usage.IsPro, usage.Quotas!.Devices, usage.Devices, usage.Payments[0].Label));
        Assert.Null(await client.CheckoutAsync(1));
        Assert.Equal("""{"years":1}""", sent.Requests[1].Body);
        Assert.Null(await client.AdoptAsync("dev"));
        Assert.Null(await client.StatusAsync());
    }
}
