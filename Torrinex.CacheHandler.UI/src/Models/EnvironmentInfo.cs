using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Torrinex.CacheHandler.UI.Models
{
    using Settings;

    /// <summary>
    /// The returned JSON names are "enviroment" for the type and "source" for Current, so clients
    /// must use those names.
    /// </summary>
    [DataContract(Name = "enviroment")]
    public class EnvironmentInfo
    {
        /// <summary>
        /// Gets or sets the current.
        /// </summary>
        /// <value>
        /// The current.
        /// </value>
        [DataMember(Name = "source")]
        public string Current { get; set; }

        /// <summary>
        /// Gets or sets the destination.
        /// </summary>
        /// <value>
        /// The destination.
        /// </value>
        [DataMember(Name = "destination")]
        public string Destination { get; set; }

        /// <summary>
        /// Gets or sets the URL.
        /// </summary>
        /// <value>
        /// The URL.
        /// </value>
        [DataMember(Name = "url")]
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>
        /// The id.
        /// </value>
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the alias.
        /// </summary>
        /// <value>
        /// The alias.
        /// </value>
        [DataMember(Name = "alias")]
        public string Alias { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="EnvironmentInfo"/> is debug.
        /// </summary>
        /// <value>
        ///   <c>true</c> if debug; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Name = "debug")]
        public bool Debug { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [local environment].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [local environment]; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Name = "localEnvironment")]
        public bool LocalEnvironment { get; set; }

        /// <summary>
        /// Gets or sets the type of the user.
        /// </summary>
        /// <value>
        /// The type of the user.
        /// </value>
        [DataMember(Name = "userType")]
        public string UserType { get; set; }

        /// <summary>
        /// Gets or sets the user allowed sections.
        /// </summary>
        /// <value>
        /// The user allowed sections.
        /// </value>
        [DataMember(Name = "userAllowedSections")]
        public IEnumerable<string> UserAllowedSections { get; set; }

        /// <summary>
        /// Gets or sets the available.
        /// </summary>
        /// <value>
        /// The available.
        /// </value>
        [DataMember(Name = "available")]
        public IEnumerable<Torrinex.CacheHandler.UI.Settings.Environment> Available { get; set; }

        /// <summary>
        /// Gets or sets the configured.
        /// </summary>
        /// <value>
        /// The configured.
        /// </value>
        [DataMember(Name = "configured")]
        public IEnumerable<Torrinex.CacheHandler.UI.Settings.Environment> ConfiguredEnvironments { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [pending restore available].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [pending restore available]; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Name = "pendingRestoreAvailable")]
        public bool PendingRestoreAvailable { get; set; }


        /// <summary>
        /// Gets or sets a value indicating the allow restore dialog
        /// </summary>
        /// <value>
        /// The allow restore dialog
        /// </value>
        [DataMember(Name = "allowRestoreDialog")]
        public bool AllowRestoreDialog { get; set; }
    }
}
