using System.Runtime.Serialization;

namespace Torrinex.CacheHandler.UI.Models
{
    /// <summary>
    /// Defines an issue with a single property
    /// </summary>
    [DataContract(Name = "issue")]
    public class ItemCompareIssue
    {
        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>
        /// The title.
        /// </value>
        [DataMember(Name = "title")]
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the property.
        /// </summary>
        /// <value>
        /// The property.
        /// </value>
        [DataMember(Name = "property")]
        public string Property { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        [DataMember(Name = "description")]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        /// <value>
        /// The state.
        /// </value>
        [DataMember(Name = "state")]
        public ItemCompareState State { get; set; }
    }
}
