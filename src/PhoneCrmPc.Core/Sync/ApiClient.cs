/*
 * Wraps the sync server's blob endpoints in typed async calls over HTTP. ApiClientBase keeps the
 * trimmed base URL, the secret and an HttpClient, and builds each request with a Bearer header.
 * BlobClient escapes each key, joins it onto a fixed /api/blobs path and sends the request.
 * Single-blob reads and deletes treat a 404 as absent. PUT and DELETE report their status to
 * Subscription before throwing on failure.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PhoneCrmPc.Core.Sync;

/// <summary>Shared HTTP client for the sync API.
/// Every request carries the device secret as a Bearer.</summary>
public abstract class ApiClientBase
{
    protected readonly HttpClient Http;
    protected readonly string BaseUrl;  // no trailing slash
    /// <summary>
    /// The secret leaves this class only in the Authorization header that CreateRequest sets.
    /// </summary>
    private readonly string _secret;

    protected ApiClientBase(string baseUrl, string secret, HttpClient? http, TimeSpan? timeout = null)
    {
        // Trimming lets every path start with a slash; a base ending in "/" would otherwise
        // produce "//api/blobs".
        BaseUrl = baseUrl.TrimEnd('/');
        _secret = secret;
        // A supplied client is used as given and the timeout is ignored; only a client created
        // here gets the timeout, otherwise HttpClient's default applies.
        Http = http ?? (timeout is { } t ? new HttpClient { Timeout = t } : new HttpClient());
    }

    /// <summary>
    /// The path is appended verbatim, so callers must escape keys and start it with a slash.
    /// </summary>
    protected HttpRequestMessage Request(HttpMethod method, string path)
        => CreateRequest(method, BaseUrl + path, _secret);

    /// <summary>
    /// Builds but does not send a POST whose body is the object serialized to UTF-8 JSON.
    /// </summary>
    protected HttpRequestMessage JsonPost(string path, object body)
    {
        var req = Request(HttpMethod.Post, path);
        req.Content = JsonContent(body);
        return req;
    }

    /// <summary>
    /// Unlike Request, this takes a full URL and an explicit secret and does not use BaseUrl.
    /// </summary>
    internal static HttpRequestMessage CreateRequest(HttpMethod method, string url, string secret)
    {
        var req = new HttpRequestMessage(method, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret);
        return req;
    }

    internal static HttpContent JsonContent(object body)
        => new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    /// <summary>Reports the response status to the subscription state; for a 402 the
    /// response body is passed along as well.</summary>
    internal static async Task<bool> NoteSubscriptionAsync(HttpResponseMessage resp,
        CancellationToken ct = default)
    {
        // Only a 402 body is read; a failure while reading it is swallowed, and the status is
        // still reported with a null sample.
        string? sample = null;
        if (resp.StatusCode == HttpStatusCode.PaymentRequired)
        {
            try { sample = await resp.Content.ReadAsStringAsync(ct); } catch { }
        }
        // The result is whatever Subscription.NoteResponse returns for the numeric status and
        // sample.
        return Subscription.NoteResponse((int)resp.StatusCode, sample);
    }

    /// <summary>
    /// Returns "" when the property is missing, null or not a string; for example, {"n":5} with p
    /// "n" gives "".
    /// </summary>
    protected static string Str(JsonElement e, string p)
        => e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// A missing or non-numeric property yields 0, which cannot be told apart from a real 0.
    /// </summary>
    protected static double Num(JsonElement e, string p)
        => e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
}

public sealed class BlobClient : ApiClientBase
{
    public BlobClient(string baseUrl, string secret, HttpClient? http = null) : base(baseUrl, secret, http) { }

    /// <summary>List keys under a prefix.</summary>
    public async Task<List<string>> ListAsync(string prefix, CancellationToken ct = default)
    {
        // There is no 404 handling or subscription reporting here, so any non-success status
        // throws.
        using var req = Request(HttpMethod.Get, "/api/blobs?prefix=" + Uri.EscapeDataString(prefix));
        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var keys = new List<string>();
        // A missing or non-array "keys" yields an empty list, and null entries are skipped.
        if (doc.RootElement.TryGetProperty("keys", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var k in arr.EnumerateArray())
            {
                var s = k.GetString();
                if (s != null) keys.Add(s);
            }
        return keys;
    }

    /// <summary>Get a text blob; null if absent.</summary>
    public async Task<string?> GetStringAsync(string key, CancellationToken ct = default)
    {
        // EscapeDataString also escapes "/", so a key containing slashes is sent as a single path
        // segment.
        using var req = Request(HttpMethod.Get, "/api/blobs/" + Uri.EscapeDataString(key));
        using var resp = await Http.SendAsync(req, ct);
        // The 404 check comes before EnsureSuccessStatusCode, so an absent blob returns null
        // instead of throwing.
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync(ct);
    }

    /// <summary>Get a binary blob (e.g. mp3) as bytes; null if absent.</summary>
    public Task<byte[]?> GetBytesAsync(string key, CancellationToken ct = default)
        => GetBytesPath("/api/blobs/" + Uri.EscapeDataString(key), ct);

    /// <summary>Upload a blob (PUT).</summary>
    public async Task PutAsync(string key, byte[] bytes, CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Put, "/api/blobs/" + Uri.EscapeDataString(key));
        req.Content = new ByteArrayContent(bytes);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var resp = await Http.SendAsync(req, ct);
        // This runs before EnsureSuccessStatusCode, so a 402 still reaches subscription state even
        // though the call then throws.
        await NoteSubscriptionAsync(resp, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>Delete a blob. A key that is already gone counts as deleted.</summary>
    public async Task DeleteAsync(string key, CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Delete, "/api/blobs/" + Uri.EscapeDataString(key));
        using var resp = await Http.SendAsync(req, ct);
        // Returning here skips NoteSubscriptionAsync, so a 404 is never reported to subscription
        // state.
        if (resp.StatusCode == HttpStatusCode.NotFound) return;   // already gone
        await NoteSubscriptionAsync(resp, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>MP3 rendition of an audio blob key; null if missing.</summary>
    public Task<byte[]?> GetMp3Async(string audioKey, CancellationToken ct = default)
        => GetBytesPath("/api/blobs/" + Uri.EscapeDataString(audioKey) + "/mp3", ct);

    /// <summary>
    /// Shared by GetBytesAsync and GetMp3Async. A 404 maps to null, other failures throw, and the
    /// whole body is buffered in memory.
    /// </summary>
    private async Task<byte[]?> GetBytesPath(string path, CancellationToken ct)
    {
        using var req = Request(HttpMethod.Get, path);
        using var resp = await Http.SendAsync(req, ct);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }
}
