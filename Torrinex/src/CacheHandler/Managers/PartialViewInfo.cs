/*
 * Stores a virtual path string and a HasMacro flag, both set by the constructor and publicly
 * settable afterwards.
 */
namespace Torrinex.CacheHandler.Managers
{
    class PartialViewInfo
    {
        public PartialViewInfo(string virtualPath, bool hasMacro)
        {
            this.VirtualPath = virtualPath;
            this.HasMacro = hasMacro;
        }

        public string VirtualPath { get; set; }

        public bool HasMacro { get; set; }

    }
}
