/*
 * An HttpMessageHandler for tests: each request is recorded in Requests and answered with a status
 * and body from a function the test supplies. With returns the client together with its handler so
 * the test can inspect what was sent.
 */
using System.Net;
using System.Text;

namespace PhoneCrmPc.Core.Tests;

/// <summary>An HttpClient whose replies a test writes; it keeps every request it was sent.</summary>
internal sealed class TestHttp : HttpMessageHandler
{
    public sealed record Sent(HttpMethod Method, string PathAndQuery, string? Bearer, string Body);

    private readonly Func<Sent, (HttpStatusCode Status, string Body)> _reply;
    public List<Sent> Requests { get; } = [];

    public TestHttp(Func<Sent, (HttpStatusCode, string)> reply) => _reply = reply;

    public static (HttpClient Client, TestHttp Handler) With(Func<Sent, (HttpStatusCode, string)> reply)
    {
        var handler = new TestHttp(reply);
        return (new HttpClient(handler), handler);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // A request with no content is recorded with an empty body.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        // Only the Authorization header's parameter is kept, so Bearer holds the token without its
        // scheme.
        var sent = new Sent(request.Method, request.RequestUri!.PathAndQuery, request.Headers.Authorization?.Parameter, body);
        Requests.Add(sent);
        // The request is recorded before the reply function runs, so it appears in Requests even
        // if that function throws.
        var (status, reply) = _reply(sent);
        // Every reply is labelled as UTF-8 JSON, whatever status it carries.
        return new HttpResponseMessage(status) { Content = new StringContent(reply, Encoding.UTF8, "application/json") };
    }
}
