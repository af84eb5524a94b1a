/*
 * Records whether an item differs, or is missing remotely or locally.
 */
namespace Torrinex.CacheHandler.UI.Models
{
    public enum ItemCompareState
    {
        Changed,
        NoRemote,
        NoLocal
    }
}
