/*
 * A task that runs a rebuild across all providers through RebuildManager on the given file system,
 * passing the includeAll flag, which is false unless set. Each instance gets a new random id, and
 * Cancel does nothing.
 */
using System;
using Torrinex.CacheHandler.FileSystems;
using Torrinex.CacheHandler.Managers;

namespace Torrinex.CacheHandler.Tasks
{
    public class RebuildCourierFilesTask : BaseTask
    {
        private readonly IFileSystem _fileSystem;
        private readonly bool _includeAll;

        public RebuildCourierFilesTask(IFileSystem fileSystem, bool includeAll = false)
        {
            _fileSystem = fileSystem;
            _includeAll = includeAll;
            UniqueId = Guid.NewGuid();
        }

        public override void Run()
        {
            var rebuildManager = new RebuildManager(_fileSystem);
            rebuildManager.AllProvidersRebuild(_includeAll);
        }

        public override void Cancel()
        {
        }
    }
}
