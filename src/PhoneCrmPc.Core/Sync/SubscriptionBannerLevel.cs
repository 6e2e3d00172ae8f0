/*
 * Enum whose values are set explicitly from zero to three, so each level keeps a fixed integer.
 */
namespace PhoneCrmPc.Core.Sync;

public enum SubscriptionBannerLevel
{
    None = 0,
    ExpiresSoon = 1,
    Grace = 2,
    Expired = 3
}
