using Torrinex.CacheHandler.Helpers;
using Torrinex.CacheHandler.Models;

namespace Torrinex.CacheHandler.Managers {
    internal partial class UmbracoEventManager : BaseEventManager
    {
    }
}
