using System.Collections.Generic;
using System.Runtime.Serialization;
using Umbraco.Courier.Core;

namespace Torrinex.CacheHandler.UI.Models
{
    /// <summary>
    /// Defines a single item report for deployment
    /// </summary>
    [DataContract(Name = "itemCompareReport")]
    public class ItemCompareReport
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ItemCompareReport"/> class.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="name">The name.</param>
        public ItemCompareReport(ItemIdentifier id, string name)
        {
            // Id and name are fixed when the report is built. Issues and TimeSpan are set
            // afterwards and stay null and 0 until then.
            ItemId = id;
            Name = name;
        }

        /// <summary>
        /// Gets the item id.
        /// </summary>
        /// <value>
        /// The item id.
        /// </value>
        [DataMember(Name = "itemId")]
        public ItemIdentifier ItemId { get; private set; }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [DataMember(Name = "name")]
        public string Name { get; private set; }

        /// <summary>
        /// Gets or sets the issues.
        /// </summary>
        /// <value>
        /// The issues.
        /// </value>
        [DataMember(Name = "issues")]
        public IEnumerable<ItemCompareIssue> Issues { get; set; }

        /// <summary>
        /// Gets or sets the time span of the revision
        /// </summary>
        /// <value>
        /// The time span of the revision
        /// </value>
        [DataMember(Name = "timeSpan")]
        public int TimeSpan { get; set; }
    }
}
