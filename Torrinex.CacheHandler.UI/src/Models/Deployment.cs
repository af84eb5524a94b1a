using System;
using System.Runtime.Serialization;

namespace Torrinex.CacheHandler.UI.Models
{
    /// <summary>
    /// A deployment request. RootId is the starting node, and IncludeDescendants widens the request
    /// to the whole subtree.
    /// </summary>
    [DataContract(Name = "deployment")]
    public class Deployment
    {
        /// <summary>
        /// Gets or sets the root id.
        /// </summary>
        /// <value>
        /// The root id.
        /// </value>
        [DataMember(Name = "rootId")]
        public int RootId { get; set; }

        /// <summary>
        /// Gets or sets the provider.
        /// </summary>
        /// <value>
        /// The provider.
        /// </value>
        [DataMember(Name = "provider")]
        public Guid Provider { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [include descendants].
        /// </summary>
        /// <value>
        /// <c>true</c> if [include descendants]; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Name = "includeDescendants")]
        public bool IncludeDescendants { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="Deployment"/> is package.
        /// </summary>
        /// <value>
        ///   <c>true</c> if package; otherwise, <c>false</c>.
        /// </value>
        /// <remarks>
        /// This will tell deploy to create a deploy package
        /// </remarks>
        [DataMember(Name = "package")]
        public bool Package { get; set; }
    }
}
