/*
 * Names three environment kinds; Development is the enum's default zero value.
 */
namespace Torrinex.CacheHandler.Models
{
    public enum UmbracoEnvironmentType
    {
        Development,
        Staging,
        Live
    }
}
