using System;
using System.Runtime.Serialization;
using System.Web;

namespace Torrinex.CacheHandler.UI.Models
{
    /// <summary>
    /// Defines an object for REST queries for tasks
    /// </summary>
    [DataContract(Name = "task")]
    public class TaskStatus
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>
        /// The id.
        /// </value>
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the current activity.
        /// </summary>
        /// <value>
        /// The current activity.
        /// </value>
        [DataMember(Name = "currentActivity")]
        public string CurrentActivity { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        [DataMember(Name = "description")]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the total.
        /// </summary>
        /// <value>
        /// The total.
        /// </value>
        [DataMember(Name = "total")]
        public int Total { get; set; }

        /// <summary>
        /// Gets or sets the done.
        /// </summary>
        /// <value>
        /// The done.
        /// </value>
        [DataMember(Name = "done")]
        public int Done { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="TaskStatus"/> is complete.
        /// </summary>
        /// <value>
        ///   <c>true</c> if complete; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Name = "complete")]
        public bool Complete { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="TaskStatus"/> is error.
        /// </summary>
        /// <value>
        ///   <c>true</c> if error; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Name = "error")]
        public bool Error { get; set; }

        /// <summary>
        /// Gets or sets the exception.
        /// </summary>
        /// <value>
        /// The exception.
        /// </value>
        [DataMember(Name = "exception")]
        public string Exception { get; set; }

        /// <summary>
        /// Gets or sets the errors.
        /// </summary>
        /// <value>
        /// The errors.
        /// </value>
        [DataMember(Name = "errors")]
        public string[] Errors { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [handled exception].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [handled exception]; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Name = "isHandled")]
        public bool HandledException { get; set; }
    }
}
