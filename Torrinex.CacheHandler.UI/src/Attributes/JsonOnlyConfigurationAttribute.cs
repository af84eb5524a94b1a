using System;
using System.Linq;
using System.Net.Http.Formatting;
using System.Web.Http.Controllers;

namespace Torrinex.CacheHandler.UI.Attributes
{
    /// <summary>
    /// Forces WebAPI to only respond with JSON
    /// </summary>
    /// <remarks>
    /// By default WebAPI will return content results based on what the browser specifies as the Accept header,
    /// problem is that if the browser specifies XML then we will get XML results which is really annoying when troubleshooting. 
    /// This ensures that all WebAPI requests will return the result in JSON format
    /// </remarks>
    public class JsonOnlyConfigurationAttribute : Attribute, IControllerConfiguration
    {
        /// <summary>
        /// Runs once per controller type, so only this controller's formatters change and the
        /// global configuration keeps its XML formatter.
        /// </summary>
        public virtual void Initialize(HttpControllerSettings controllerSettings, HttpControllerDescriptor controllerDescriptor)
        {
            //This removes the current JSON and XML formatters
            var toRemove = controllerSettings.Formatters.Where(t => (t is JsonMediaTypeFormatter || t is XmlMediaTypeFormatter)).ToList();
            // Matches are collected with ToList first, because removing from the collection while
            // enumerating it would throw.
            foreach (var f in toRemove)
            {
                controllerSettings.Formatters.Remove(f);
            }

            // A fresh JSON formatter is the only one left, so every response is JSON whatever the
            // Accept header asks for.
            controllerSettings.Formatters.Add(new JsonMediaTypeFormatter());
        }
    }
}
