/*
 * Reads back-office settings from two XML files under a site root: the useLegacyEncoding flag of
 * the users membership provider in web.config, and per-group user settings from
 * config/cloudUsers.config. GetBackOfficeConfiguration turns each Group element into a
 * BackofficeUserConfiguration. It fills each setting through GetNodeValue, which logs and falls
 * back to a default when a child element is missing or empty. When the cloudUsers file is absent
 * or its XML is malformed, the list holds only the entry built by GetDefaultConfig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Torrinex.CacheHandler.Models;
using Umbraco.Core;
using Umbraco.Courier.Core.Logging;

namespace Torrinex.CacheHandler.Common
{
    /// <summary>
    /// Checks for configuration values / settings that are otherwise hard to check (eg in web.config)
    /// </summary>
    internal class Configuration
    {
        /// <summary>
        /// Load configured value for useLegacyEncoding for backoffice users from web.config
        /// </summary>
        /// <param name="webConfigPath"></param>
        /// <returns></returns>
        public static bool UseLegacyEncodingForBackofficeUsers(string webConfigPath)
        {
            // Returned when the provider element or its useLegacyEncoding attribute is missing.
            var defaultValue = true;

            // get full web.config path
            var webconfig = Path.Combine(webConfigPath, "web.config");

            // load webconfig
            var webConfig = new XmlDocument();
            // Nothing here catches exceptions, so a missing or malformed web.config throws to the
            // caller.
            webConfig.Load(webconfig);

            // select node via xpath
            var addNode = webConfig.SelectSingleNode(
                "/configuration/system.web/membership/providers/add[@name='UsersMembershipProvider']");

            // extract value from node and return
            if (addNode != null && addNode.Attributes != null && addNode.Attributes["useLegacyEncoding"] != null)
            {
                // TryParse writes its out argument even when parsing fails, so a present but
                // unparsable value such as 'yes' returns false rather than the default true.
                // Parsing ignores case, so 'False' gives false.
                bool.TryParse(addNode.Attributes["useLegacyEncoding"].Value, out defaultValue);
            }

            return defaultValue;
        }

        public static List<BackofficeUserConfiguration> GetBackOfficeConfiguration(string siteroot)
        {
            var backofficeConfig = new List<BackofficeUserConfiguration>();

            // The path is relative to the given root, e.g. a root of C:\site gives
            // C:\site\config/cloudUsers.config; Path.Combine keeps the forward slash as written.
            var cloudUsersFile = Path.Combine(siteroot, "config/cloudUsers.config");

            // Checking if file exists, log and return a default value if it doesn't
            if (!File.Exists(cloudUsersFile))
            {
                CourierLogHelper.Debug<Configuration>(
                    string.Format(
                        "CloudUsers.config file doesn't exist, using default options. Looked at {0}",
                        cloudUsersFile));
                // We need add default options so we don't get errors when not using a CloudUsers.config file
                backofficeConfig.Add(GetDefaultConfig());

                return backofficeConfig;
            }

            try
            {
                // Create new document
                var xml = new XmlDocument();
                // Malformed XML makes Load throw XmlException before any group is added, so the
                // catch below leaves just the default entry in the list.
                xml.Load(cloudUsersFile);

                // Run through all <Group>
                foreach (XmlNode cu in xml.SelectNodes("//Group"))
                {
                    // Create backoffice user model
                    var cloudUserConfig = new BackofficeUserConfiguration();

                    // When the match or matchEmail attributes are absent they become empty
                    // strings, unlike the '*' match value used by GetDefaultConfig.
                    cloudUserConfig.CloudUserType = (cu.Attributes != null && cu.Attributes["match"] != null) ? cu.Attributes["match"].Value : string.Empty;
                    cloudUserConfig.EmailMatch = (cu.Attributes != null && cu.Attributes["matchEmail"] != null) ? cu.Attributes["matchEmail"].Value : string.Empty;
                    cloudUserConfig.UserType = GetNodeValue<string>("UserType", cu, "admin");
                    cloudUserConfig.StartNodeContent = GetNodeValue<Guid>("StartNodeContent", cu, Guid.Empty);
                    cloudUserConfig.StartNodeMedia = GetNodeValue<Guid>("StartNodeMedia", cu, Guid.Empty);
                    cloudUserConfig.Language = GetNodeValue<string>("Language", cu, "en");
                    // The XML element is named DisableUmbracoAccess while the property it fills is
                    // DisableBackOfficeAccess.
                    cloudUserConfig.DisableBackOfficeAccess = GetNodeValue<bool>("DisableUmbracoAccess", cu, false);

                    cloudUserConfig.Apps = new List<string>();

                    // .//App matches App elements at any depth below this group, and App elements
                    // with empty text are skipped. A group with no App elements ends with an empty
                    // list, whereas the default entry has '*'.
                    foreach (XmlNode sectionNode in cu.SelectNodes(".//App"))
                    {
                        if (!string.IsNullOrEmpty(sectionNode.InnerText))
                        {
                            cloudUserConfig.Apps.Add(sectionNode.InnerText);
                        }
                    }

                    backofficeConfig.Add(cloudUserConfig);
                }
            }
            catch (XmlException ex)
            {
                // If xml file is corrupt, add default options.
                CourierLogHelper.Error<Configuration>("CloudUsers.config is corrupt, using default options", ex);

                backofficeConfig.Add(GetDefaultConfig());
            }
            catch
            {
                // Any exception other than XmlException is rethrown unchanged, keeping its stack
                // trace.
                throw;
            }

            // Empty when the loaded file has no Group elements; the default entry is only added
            // for a missing or malformed file.
            return backofficeConfig;
        }

        /// <summary>
        /// Fallback entry with '*' as the match value and as the only app, the admin user type,
        /// 'en', no start nodes and back-office access not disabled.
        /// </summary>
        internal static BackofficeUserConfiguration GetDefaultConfig()
        {
            return new BackofficeUserConfiguration
            {
                CloudUserType = "*",
                EmailMatch = string.Empty,
                UserType = "admin",
                StartNodeContent = Guid.Empty,
                StartNodeMedia = Guid.Empty,
                Language = "en",
                DisableBackOfficeAccess = false,
                Apps = new List<string> { "*" }
            };
        }

        /// <summary>
        /// defaultValue is typed object and goes through the same TryConvertTo call, so a default
        /// such as Guid.Empty or "admin" comes back as T.
        /// </summary>
        private static T GetNodeValue<T>(string nodeName, XmlNode parentNode, object defaultValue)
        {
            if (parentNode != null)
            {
                // The name is used as an XPath relative to the group element, so it matches direct
                // child elements with that name.
                var node = parentNode.SelectSingleNode(nodeName);

                // An element that is present but has empty text counts as missing, e.g.
                // <Language></Language> gives 'en'.
                if (node != null && !string.IsNullOrEmpty(node.InnerText))
                {
                    var stringValue = node.InnerText;

                    var attempt = stringValue.TryConvertTo<T>();
                    return attempt.Result;
                }
            }

            CourierLogHelper.Debug<Configuration>(
                string.Format("Configuration value '{0}' in CloudUsers not found, using default value '{1}' instead", nodeName, defaultValue));

            return defaultValue.TryConvertTo<T>().Result;
        }
    }
}
