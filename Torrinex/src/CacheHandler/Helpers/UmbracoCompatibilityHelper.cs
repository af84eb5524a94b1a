using System;
using Umbraco.Core.Configuration;

namespace Torrinex.CacheHandler.Helpers
{
    /// <summary>
    /// What differs between versions of the CMS, from the version that runs the site.
    /// </summary>
    internal static class UmbracoCompatibilityHelper
    {
        /// <summary>
        /// Users have a required security stamp from 7.7.2 on.
        /// </summary>
        public static bool UserHasSecurityStamp
        {
            get { return IsAtLeast(new Version(7, 7, 2)); }
        }

        /// <summary>
        /// Content types are identified by their unique id, not their alias, from 7.3.0 on (the
        /// version at which the change tracking moves to key-based handlers).
        /// </summary>
        public static bool TransferContentTypesByUniqueIds
        {
            get { return IsAtLeast(new Version(7, 3, 0)); }
        }

        private static bool IsAtLeast(Version version)
        {
            var current = UmbracoVersion.Current;
            return current != null && current >= version;
        }
    }
}
