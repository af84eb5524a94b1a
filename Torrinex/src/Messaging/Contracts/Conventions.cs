/*
 * Builds per-website queue names by putting the website identifier into a fixed torrinex.web
 * template, one with an input suffix and one with an error suffix.
 */
namespace Torrinex.Messaging.Contracts
{
    internal static class Conventions
    {
        public static string GetWebInputQueue(string websiteIdentifier)
        {
            // For identifier "site1" this gives "torrinex.web.site1.input"; a null identifier
            // gives "torrinex.web..input".
            var inputQueue = string.Format("torrinex.web.{0}.input", websiteIdentifier);
            return inputQueue;
        }

        /// <summary>
        /// This uses the same pattern with an error suffix, so "site1" gives
        /// "torrinex.web.site1.error".
        /// </summary>
        public static string GetWebErrorQueue(string websiteIdentifier)
        {
            var errorQueue = string.Format("torrinex.web.{0}.error", websiteIdentifier);
            return errorQueue;
        }
    }
}
