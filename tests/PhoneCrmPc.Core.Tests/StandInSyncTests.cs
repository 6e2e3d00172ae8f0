/*
 * Runs a prebuilt server as a child process on a free loopback port and waits until it answers.
 * The tests then drive two separate repositories through Reconciler against it. An admin-only
 * endpoint switches the account between paid and unpaid in the middle of a test. Subscription is
 * static state, so it is reset before the server starts and again after the process is killed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using PhoneCrmPc.Core.Sync;

namespace PhoneCrmPc.Core.Tests;

/// <summary>Two devices syncing through the server stand-in (stubs/server), started on a free loopback port.</summary>
public sealed class StandInSyncTests : IAsyncLifetime
{
    private const string Secret = "test-secret";
    /// <summary>
    /// A fresh admin secret for each test instance. It is sent as the bearer token on
    /// /stub/account, which is how SetPaid reaches the server.
    /// </summary>
    private readonly string _admin = Guid.NewGuid().ToString("N");
    private Process? _server;
    private string _url = "";

    public async Task InitializeAsync()
    {
        Subscription.Reset();
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "PhoneCrmPc.sln"))) root = Path.GetDirectoryName(root)!;
        // Several build outputs can exist, so the most recently written server assembly is used.
        var dll = Directory.GetFiles(Path.Combine(root, "stubs", "server", "bin"), "PhoneCrmPc.StubServer.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        // Binding port 0 lets the OS choose a free port. The listener is stopped right away so the
        // server process can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _url = $"http://127.0.0.1:{port}";
        _server = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--urls", _url, "--Secret=" + Secret, "--AdminSecret=" + _admin },
            RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        _server.OutputDataReceived += (_, _) => { };
        // Redirected output and error streams are read asynchronously so the child process keeps
        // running instead of stalling on a full pipe.
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();
        using var http = new HttpClient();
        // Polls every 100 ms until StatusAsync returns non-null. Connection failures are swallowed
        // only while i < 100, about ten seconds, after which the exception fails setup.
        for (var i = 0; ; i++)
        {
            try { if ((await new AccountsClient(_url, Secret, http).StatusAsync()) != null) return; }
            catch (HttpRequestException) when (i < 100) { }
            await Task.Delay(100);
        }
    }

    public Task DisposeAsync()
    {
        // The whole tree is killed because the dotnet host launches the server.
        _server?.Kill(entireProcessTree: true);
        Subscription.Reset();
        return Task.CompletedTask;
    }

    private async Task SetPaid(bool paid)
    {
        using var http = new HttpClient();
        using var req = new HttpRequestMessage(HttpMethod.Post, _url + "/stub/account")
        {
            Content = new StringContent($$"""{"paid":{{(paid ? "true" : "false")}}}""", Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _admin);
        (await http.SendAsync(req)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Builds a new Reconciler over the given repository for each sync, talking to the running
    /// server with the shared secret.
    /// </summary>
    private Reconciler Device(Data.Repository repo) => new(repo, new SyncClient(_url, Secret));

    [Fact]
    public async Task AContactInsertedOnOneDeviceAppearsOnTheOtherOnceThePaidAccountSyncs()
    {
        var pc = RepositoryTests.NewRepo();
        var phone = RepositoryTests.NewRepo();
        var id = RepositoryTests.AddContact(pc, "Anne Martin", "Acme", "06 12 34 56 78");
        pc.AddNote(id, "Rappeler lundi");

        // The account starts unpaid, so the sync reports Expired and all three local changes stay
        // pending.
        Assert.Equal(SyncStatus.Expired, await Device(pc).SyncOnceAsync());
        Assert.Equal(3, pc.PendingChanges(10).Count);

        await SetPaid(true);
        Assert.Equal(SyncStatus.Synced, await Device(pc).SyncOnceAsync());
        Assert.False(Subscription.Expired);
        Assert.Equal(SyncStatus.Synced, await Device(phone).SyncOnceAsync());
        // The number was entered as "06 12 34 56 78" but is looked up as +33612345678, so the
        // second device finds it in that form.
        var onPhone = phone.GetContactDetail(phone.ContactIdByNumber("+33612345678")!)!;
        Assert.Equal(("Anne Martin", "Acme"), (onPhone.Name, onPhone.Company));
        Assert.Equal("Rappeler lundi", Assert.Single(phone.GetNotes(onPhone.Id)).Text);

        // The phone's edit comes back to the PC; the PC's own changes are not echoed to it.
        phone.SetContactField(onPhone.Id, "job_title", "CEO");
        Assert.Equal(SyncStatus.Synced, await Device(phone).SyncOnceAsync());
        Assert.Equal(SyncStatus.Synced, await Device(pc).SyncOnceAsync());
        Assert.Equal("CEO", pc.GetContactDetail(id)!.JobTitle);
        // Receiving the phone's edit leaves the PC with nothing pending, so pulled changes are not
        // queued to be sent again.
        Assert.Empty(pc.PendingChanges(10));

        await SetPaid(false);
        pc.SetContactField(id, "email", "anne@acme.fr");
        // Once the account is unpaid again, the new email edit is refused and remains the only
        // pending change.
        Assert.Equal(SyncStatus.Expired, await Device(pc).SyncOnceAsync());
        Assert.True(Subscription.Expired);
        Assert.Single(pc.PendingChanges(10));
    }
}
