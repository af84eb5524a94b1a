/*
 * Rebuilds the cache data folder from nothing: the folder is deleted and recreated, then every
 * item provider's items are walked depth-first. For each item, Serialize packages it through one
 * shared repository and queues an ItemTask for it on the TaskManager singleton. Process recurses
 * into children through the same provider that listed the parent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Torrinex.CacheHandler.FileSystems;
using Torrinex.CacheHandler.Managers;
using Torrinex.CacheHandler.Tasks;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.ProviderModel;

namespace Torrinex.CacheHandler
{
    public class Api
    {
        /// <summary>
        /// Built once over the default repository provider and shared by every Serialize call, so
        /// its provider's session key changes with each item.
        /// </summary>
        private static readonly Repository Source = new Repository(RepositoryProviderCollection.Instance.Default);

        public static void RegenerateEverything(IFileSystem fileSystem)
        {
            LogManager.Info("Triggered regen-all");
            // Any failure stops the whole rebuild, so providers after the failing one are not
            // processed; it is logged and passed on to the caller.
            try
            {
                LogManager.Info("Deleting " + fileSystem.AbsoluteCacheDataFolderPath);

                // Recursive delete clears all previous cache data, so the rebuild never mixes with
                // old files.
                if ( System.IO.Directory.Exists(fileSystem.AbsoluteCacheDataFolderPath) )
                {
                    System.IO.Directory.Delete(fileSystem.AbsoluteCacheDataFolderPath, true);
                }
                // The folder exists and is empty before any task is queued.
                System.IO.Directory.CreateDirectory(fileSystem.AbsoluteCacheDataFolderPath);

                // Providers are walked in index order, so their tasks are queued in that order.
                foreach ( ItemProvider ip in ItemProviderCollection.Instance.GetProvidersByIndex() )
                {
                    Process(fileSystem, ip.AvailableSystemItems(), ip);
                }
            }
            catch ( Exception e )
            {
                LogManager.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Each item is queued before its children, which are fetched by passing the parent's
        /// ItemId back to the provider.
        /// </summary>
        private static void Process(IFileSystem fileSystem, IEnumerable<SystemItem> items, ItemProvider provider)
        {
            foreach ( SystemItem item in items )
            {
                Serialize(fileSystem, item.ItemId, provider);

                if ( item.HasChildren )
                {
                    Process( fileSystem, provider.AvailableSystemItems( item.ItemId ), provider );
                }
            }
        }

        private static void Serialize(IFileSystem fileSystem, ItemIdentifier id, ItemProvider provider)
        {
            // Each item gets a fresh GUID session key before it is packaged.
            Source.Provider.SessionKey = Guid.NewGuid().ToString();
            Item item = Source.Provider.Package( id );

            // Each task carries exactly one item-provider pair, plus three empty string arguments.
            ItemTask task = new ItemTask(fileSystem, ActivationManager.MessagingService, new Dictionary<Item, ItemProvider>() { { item, provider } }, string.Empty, string.Empty, string.Empty );

            LogManager.Info( "Addded " + provider.Name + " item " + item.ItemId.Id );

            Managers.TaskManager.Instance.Add(task);
        }
    }
}
