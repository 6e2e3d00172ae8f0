/*
 * Runs one sync session: it sends up to 200 pending local changes with the stored cursor, marks
 * them synced, applies returned remote changes, and saves the new cursor. It repeats while the
 * server reports more or a full batch was sent. Failures map to a status: network errors and
 * cancellation give Offline, a rejection for an expired subscription gives Expired, and everything
 * else gives Error. Batches finished before a failure stay recorded.
 */
using System.Net.Http;
using PhoneCrmPc.Core.Data;

namespace PhoneCrmPc.Core.Sync;

/// <summary>
/// One reconcile exchange: push local pending changes, pull remote changes.
/// </summary>
public sealed class Reconciler
{
    private readonly Repository _repo;
    private readonly SyncClient _client;

    public Reconciler(Repository repo, SyncClient client)
    {
        _repo = repo;
        _client = client;
    }

    public async Task<SyncStatus> SyncOnceAsync(CancellationToken ct = default)
    {
        try
        {
            // Drain pending in batches of 200; loop while the server has more or a full batch was sent.
            while (true)
            {
                var pending = _repo.PendingChanges(200);
                var cursor = _repo.GetCursor();
                var result = await _client.SyncAsync(_repo.DeviceId, cursor, pending, ct);
                if (pending.Count > 0)
                {
                    // Marks by the highest Seq sent, so every pending change up to that sequence
                    // counts as synced.
                    _repo.MarkSynced(pending.Max(c => c.Seq));
                }
                if (result.Changes.Count > 0)
                {
                    _repo.ApplyRemoteBatch(result.Changes);
                }
                _repo.SetCursor(result.Cursor);
                // For example, 450 pending changes go out as 200, 200, then 50, and the loop stops
                // after the 50 unless HasMore is set.
                var more = result.HasMore || pending.Count >= 200;
                if (!more)
                {
                    break;
                }
            }
            return SyncStatus.Synced;
        }
        catch (HttpRequestException)
        {
            return SyncStatus.Offline;
        }
        catch (TaskCanceledException)
        {
            return SyncStatus.Offline;
        }
        catch (SyncRejectedException ex) when (ex.SubscriptionExpired)
        {
            return SyncStatus.Expired;
        }
        catch (SyncRejectedException)
        {
            return SyncStatus.Error;
        }
        catch
        {
            return SyncStatus.Error;
        }
    }
}
