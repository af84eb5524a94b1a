namespace Torrinex.CacheHandler.Messaging
{
    /// <summary>
    /// Possible labels for tracking purposes
    /// </summary>
    public enum TrackingLabels
    {
        /// <summary>
        /// Courier is the default label for tracking calls.
        /// </summary>
        Courier = 0,

        Unknown = 1,

        DuplicateAlias = 2
    }
}
