/*
 * Enum of six states with implicit values, so Idle is zero and reordering members changes their
 * numbers.
 */
namespace PhoneCrmPc.Core.Sync;

public enum SyncStatus
{
    Idle,
    Syncing,
    Synced,
    Offline,
    Error,
    Expired
}
