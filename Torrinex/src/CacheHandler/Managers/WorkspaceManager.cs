/*
 * Exposes, through ActivationManager, the manager instance that reports which workspace type the
 * file system is in.
 */
using Torrinex.CacheHandler.FileSystems;
using Torrinex.CacheHandler.Models;
using Umbraco.Courier.Core.Logging;

namespace Torrinex.CacheHandler.Managers
{
    public class WorkspaceManager
    {
        IFileSystem _fileSystem = null;
        
        public static WorkspaceManager GetWorkspaceManager
        {
            get
            {
                return ActivationManager.WorkspaceManager;
            }
        }

        public WorkspaceManager(IFileSystem fileSystem)
        {
            this._fileSystem = fileSystem;
        }

        /// <summary>
        /// Returns the file system's answer unchanged, null included.
        /// </summary>
        public WorkspaceType? GetCurrentWorkspace()
        {
            return _fileSystem.GetCurrentWorkspaceType();
        }
    }
}
