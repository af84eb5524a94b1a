using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Torrinex.CacheHandler.UI.Settings
{
        /// <summary>
        /// One environment entry from UmbracoDeploy.config. The url is the element text; type, name
        /// and id are attributes.
        /// </summary>
        [Serializable]
        [DataContract]
        public class Environment
        {
            /// <summary>
            /// Gets or sets the value.
            /// </summary>
            /// <value>The value.</value>
            [System.Xml.Serialization.XmlText]
            [DataMember(Name = "url")]
            public string Value { get; set; }

            /// <summary>
            /// Gets the Git URL.
            /// </summary>
            /// <value>The git.</value>
            /// <remarks>
            /// <example>If url is: http://docs.example.com/my-website/ (or without the trailing /)
            /// Then the git URL is: http://docs.scm.example.com/my-website/{id}.git
            /// </example>
            /// </remarks>
            [DataMember(Name = "git")]
            public string Git
            {
                get
                {
                    // ".scm" is inserted before the first dot of the whole URL, and that dot can
                    // fall in the scheme or the host. With no dot at all, the result is an empty
                    // string.
                    int indexOfFirstDot = Value.IndexOf('.');
                    if (indexOfFirstDot == -1)
                    {
                        return string.Empty;
                    }

                    var scmValue = Value.Insert(indexOfFirstDot, ".scm").TrimEnd('/');

                    return string.Format("{0}/{1}.git", scmValue, Id);
                }
            }


            /// <summary>
            /// Gets or sets the type.
            /// </summary>
            /// <value>The type.</value>
            [System.Xml.Serialization.XmlAttribute("type")]
            [DataMember(Name = "type")]
            public string Type { get; set; }

            /// <summary>
            /// Gets or sets the name.
            /// </summary>
            /// <value>The name.</value>
            [System.Xml.Serialization.XmlAttribute("name")]
            [DataMember(Name = "name")]
            public string Name { get; set; }

            /// <summary>
            /// Gets or sets the id.
            /// </summary>
            /// <value>The id.</value>
            [System.Xml.Serialization.XmlAttribute("id")]
            [DataMember(Name = "id")]
            public Guid Id { get; set; }
        }

        /// <summary>
        /// Root of UmbracoDeploy.config. Elements are read only in the
        /// urn:umbracodeploy-environments namespace.
        /// </summary>
        [Serializable]
        [System.Xml.Serialization.XmlRoot("environments", Namespace = "urn:umbracodeploy-environments")]
        public class DeployEnvironments
        {
            /// <summary>
            /// Gets or sets the environments.
            /// </summary>
            /// <value>The environments.</value>
            [System.Xml.Serialization.XmlElement("environment", typeof(Environment))]
            public List<Environment> Environments { get; set; }

            /// <summary>
            /// Specific environment to pull content from
            /// </summary>
            /// <value>The upstream.</value>
            [System.Xml.Serialization.XmlAttribute("upstream")]
            public string Upstream { get; set; }

            /// <summary>
            /// Gets or sets the name.
            /// </summary>
            /// <value>The name.</value>
            [System.Xml.Serialization.XmlAttribute("name")]
            public string Name { get; set; }

            /// <summary>
            /// Gets or sets the id.
            /// </summary>
            /// <value>The id.</value>
            [System.Xml.Serialization.XmlAttribute("id")]
            public Guid Id { get; set; }
        }

   
    /// <summary>
    /// Handles any common task with the umbracoDeployment config
    /// </summary>
    public class UmbracoDeploySettings
    {
        /// <summary>
        /// Reads the specified file.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException">file</exception>
        /// <exception cref="System.IO.FileNotFoundException">UmbracoDeploy.config was not found</exception>
        public static DeployEnvironments Read(string file)
        {
            // The path is checked for blank input and for existence before the serializer opens
            // the file.
            if (string.IsNullOrWhiteSpace(file))
            {
                throw new ArgumentException("file");
            }
            if (!System.IO.File.Exists(file))
            {
                throw new System.IO.FileNotFoundException("UmbracoDeploy.config was not found");
            }

            var xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(DeployEnvironments));
            using (var reader = new System.IO.StreamReader(file))
            {
                var deployenv = (DeployEnvironments)xmlSerializer.Deserialize(reader);
                return deployenv;
            }
        }
    }
}
