namespace Torrinex.CacheHandler.Messaging
{
    /// <summary>
    /// Possible actions for tracking purposes. Should be noted that we use Succeeded/Failed rather than Started/Complete to mirror specific GA semantics.
    /// </summary>
    public enum TrackingActions
    {
        /// <summary>
        /// The numeric values may travel in messages, so existing numbers must not change.
        /// </summary>
        Succeeded = 0,

        Failed = 1,

        Retry = 2
    }
}
