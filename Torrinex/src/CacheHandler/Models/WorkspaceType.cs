namespace Torrinex.CacheHandler.Models
{
    /// <summary>
    /// The types of Workspace possible
    /// </summary>
    public enum WorkspaceType
    {
        /// <summary>
        /// The local machine.
        /// </summary>
        Local,

        /// <summary>
        /// The development web site.
        /// </summary>
        Development,

        /// <summary>
        /// The staging web site.
        /// </summary>
        Staging,

        /// <summary>
        /// The live web site.
        /// </summary>
        Live
    }
}
