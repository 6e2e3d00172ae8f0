/*
 * Sends phone numbers to the spam-count service only as lowercase hex SHA-256 hashes of a fixed
 * prefix, a colon and the number. SyncAsync posts a list of hashes, and LookupAsync posts hashes
 * and reads back a count per hash. Both record subscription state from the response before
 * checking its status, so that state is noted even on error replies. Requests use a 15-second
 * timeout passed to the base class.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PhoneCrmPc.Core.Sync;

/// <summary>Community spam counts — salted SHA-256 of normalized numbers.</summary>
public sealed class SpamReputationClient : ApiClientBase
{
    private const string Pepper = "elririx-spam-reputation-v1";

    public SpamReputationClient(string baseUrl, string secret, HttpClient? http = null)
        : base(baseUrl, secret, http, TimeSpan.FromSeconds(15))
    {
    }

    /// <summary>
    /// The caller must normalize first, because two spellings of one number hash differently; the
    /// output is always 64 hex characters.
    /// </summary>
    public static string Hash(string numberNormalized)
    {
        var data = Encoding.UTF8.GetBytes(
            $"{Pepper}:{numberNormalized}");
        return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    }

    public async Task SyncAsync(IReadOnlyList<string> hashes,
        CancellationToken ct = default)
    {
        using var req = JsonPost("/api/spam/sync", new { hashes });
        using var resp = await Http.SendAsync(req, ct);
        await NoteSubscriptionAsync(resp, ct);
        resp.EnsureSuccessStatusCode();
    }

    public async Task<Dictionary<string, int>> LookupAsync(IReadOnlyList<string> hashes,
        CancellationToken ct = default)
    {
        var result = new Dictionary<string, int>();
        // An empty list returns at once without sending a request.
        if (hashes.Count == 0)
        {
            return result;
        }

        using var req = JsonPost("/api/spam/lookup", new { hashes });
        using var resp = await Http.SendAsync(req, ct);
        await NoteSubscriptionAsync(resp, ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(
            await resp.Content.ReadAsStringAsync(ct));
        if (doc.RootElement.TryGetProperty("counts", out var counts)
            && counts.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in counts.EnumerateObject())
            {
                // Non-numeric values are skipped, while a number that is not a whole value fitting
                // in int makes GetInt32 throw.
                if (p.Value.ValueKind == JsonValueKind.Number)
                {
                    // If a hash appears twice, the indexer keeps the last count.
                    result[p.Name] = p.Value.GetInt32();
                }
            }
        }

        return result;
    }
}
