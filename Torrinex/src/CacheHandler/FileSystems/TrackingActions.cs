/*
 * Defines three tracking outcomes, implicitly valued 0, 1 and 2 in declared order.
 */
namespace Torrinex.CacheHandler.FileSystems
{
    public enum TrackingActions
    {
        Succeeded,
        Failed,
        Retry
    }
}
