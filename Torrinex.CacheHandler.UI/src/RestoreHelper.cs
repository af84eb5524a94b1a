/*
 * Builds the Courier tasks that the restore endpoints queue after validation. The extraction task
 * reads from and writes to the default repository through a non-schema filter. Both download tasks
 * read from a Courier webservice repository at a remote URL and write into the default repository,
 * limited to the provider IDs in _providers.
 */
using Torrinex.CacheHandler.FileSystems;
using Torrinex.CacheHandler.Tasks;
using Torrinex.CacheHandler.UI.Settings;
using Umbraco.Courier.Core;
using System;
using System.Collections.Generic;
using Umbraco.Courier.Core.ProviderModel;
using Umbraco.Courier.ItemProviders;
using Umbraco.Courier.RepositoryProviders;

namespace Torrinex.CacheHandler.UI
{
    /// <summary>
    /// Utility class for restore
    /// </summary>
    class RestoreHelper
    {
        private readonly IFileSystem _fileSystem;
        /// <summary>
        /// Provider IDs given to every download task: documents, media and tag relations.
        /// </summary>
        private readonly List<Guid> _providers = new List<Guid>()
        {
            ProviderIDCollection.documentItemProviderGuid,
            ProviderIDCollection.mediaItemProviderGuid,
            ProviderIDCollection.tagRelationsProviderGuid
        };

        public RestoreHelper(IFileSystem filesystem)
        {
            _fileSystem = filesystem;
        }

        internal InitialExtractionTask CreateRestoreWebSiteTask(ExecutionContext ctx)
        {
            var sourceRepo = new Repository(RepositoryProviderCollection.Instance.GetDefault(ctx));
            var targetRepo = new Repository(RepositoryProviderCollection.Instance.GetDefault(ctx));

            // Each task gets a fresh Guid as UniqueId, which ItaskToTask reports as the status Id.
            var task = new InitialExtractionTask(ctx, sourceRepo, targetRepo, _fileSystem)
            {
                IncludeRestoredContent = true,
                UniqueId = Guid.NewGuid(),
                Filter = ProviderFilters.CreateNonSchemaFilter()
            };
            return task;
        }

        internal DownloadFromRemoteTask CreateDownloadFromRemoteTask(int userid, string localdomain, ExecutionContext ctx)
        {
            // The source URL falls back from the pull environment to the next environment to an
            // empty string, as resolved in GetPullRepository.
            var sourceRepo = DeploymentHelper.GetPullRepository(ctx, localdomain, userid);
            var targetRepo = new Repository(RepositoryProviderCollection.Instance.GetDefault(ctx));
            var task = new DownloadFromRemoteTask(ctx, sourceRepo, targetRepo, _fileSystem, "_restore", _providers, true)
            {
                UniqueId = Guid.NewGuid()
            };
            return task;
        }

        internal DownloadFromRemoteTask CreateDownloadFromRemoteTask(int userId, Settings.Environment env, ExecutionContext ctx)
        {
            if (env == null) throw new ArgumentNullException("env");

            // This overload skips the environment lookup and uses the given environment's URL as
            // is; a null env throws ArgumentNullException before any repository is made.
            var sourceRepo = DeploymentHelper.CreateRepository(ctx, userId, env.Value);
            var targetRepo = new Repository(RepositoryProviderCollection.Instance.GetDefault(ctx));
            var task = new DownloadFromRemoteTask(ctx, sourceRepo, targetRepo, _fileSystem, "_restore", _providers, true)
            {
                UniqueId = Guid.NewGuid()
            };
            return task;
        }


    }
}
