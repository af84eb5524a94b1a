using System.Runtime.Serialization;

namespace Torrinex.CacheHandler.UI.Models
{
    /// <summary>
    /// Defines a login credentials object
    /// </summary>
    [DataContract(Name = "restoreAuthentication")]
    public class RestoreAuthentication
    {
        /// <summary>
        /// Gets or sets the login.
        /// </summary>
        /// <value>
        /// The login.
        /// </value>
        [DataMember(Name = "login")]
        public string Login { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>
        /// The password.
        /// </value>
        [DataMember(Name = "password")]
        public string Password { get; set; }
    }
}
