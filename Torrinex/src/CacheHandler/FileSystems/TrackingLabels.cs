/*
 * Defines three tracking labels; Courier is the default value 0, Unknown 1, DuplicateAlias 2.
 */
namespace Torrinex.CacheHandler.FileSystems
{
    public enum TrackingLabels
    {
        Courier,
        Unknown,
        DuplicateAlias
    }
}
