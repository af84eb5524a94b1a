using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Umbraco.Courier.Core;

namespace Torrinex.CacheHandler.UI.Models
{
    /// <summary>
    /// Holds return object for showing what will be deployed
    /// </summary>
    [DataContract(Name = "deploymentManifest")]
    public class DeploymentManifest
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentManifest"/> class.
        /// </summary>
        public DeploymentManifest()
        {
            // Both dictionaries start empty, so a manifest with nothing in it serializes as empty
            // maps rather than nulls.
            Deployment = new Dictionary<Guid, IEnumerable<QueuedItemIdentifier>>();
            NotAllowed = new Dictionary<Guid, IEnumerable<ItemCompareReport>>();
        }
        /// <summary>
        /// Gets or sets the deployment.
        /// </summary>
        /// <value>
        /// The deployment.
        /// </value>
        [DataMember(Name = "deployment")]
        public IDictionary<Guid, IEnumerable<QueuedItemIdentifier>> Deployment { get; set; }

        /// <summary>
        /// Gets or sets the not allowed.
        /// </summary>
        /// <value>
        /// The not allowed.
        /// </value>
        [DataMember(Name = "notAllowed")]
        public IDictionary<Guid, IEnumerable<ItemCompareReport>> NotAllowed { get; set; }
    }
}
