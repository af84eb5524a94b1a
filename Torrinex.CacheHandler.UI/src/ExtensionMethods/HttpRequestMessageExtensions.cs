/*
 * Reads the "MS_IsLocal" request property as a lazy flag; a null value or a value of another type
 * counts as not local.
 */
namespace Torrinex.CacheHandler.UI.ExtensionMethods
{
    using System.Net.Http;

    /// <summary>
    /// Handles some missing methods from Umbraco.Web.WebApi
    /// </summary>
    public static class HttpRequestMessageExtensions
    {
        public static bool IsLocal(this HttpRequestMessage request)
        {
            var isLocal = request.Properties["MS_IsLocal"] as System.Lazy<bool>;
            return isLocal != null && isLocal.Value;
        }
    }
}
