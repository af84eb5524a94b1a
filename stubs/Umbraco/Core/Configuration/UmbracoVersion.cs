// Stand-in for the CMS host: its version is the one in the `umbracoConfigurationStatus` setting.
using System;
using System.Configuration;

namespace Umbraco.Core.Configuration
{
    public class UmbracoVersion
    {
        /// <summary>
        /// The configured version without a pre-release suffix ("7.7.2-beta" gives 7.7.2); null
        /// when the setting is missing.
        /// </summary>
        public static Version Current
        {
            get
            {
                var value = ConfigurationManager.AppSettings["umbracoConfigurationStatus"];
                if (string.IsNullOrEmpty(value))
                    return null;
                var dash = value.IndexOf('-');
                return new Version(dash < 0 ? value : value.Substring(0, dash));
            }
        }
    }
}
