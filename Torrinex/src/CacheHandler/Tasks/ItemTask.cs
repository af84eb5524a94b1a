/*
 * Writes a batch of Courier items as serialized files into the cache data folder and reports the
 * written and deleted files to the messaging service. Each item is stored under its provider's
 * ExtractionDirectory, named by its sanitized id plus Settings.fileExt, and the mapped paths of
 * its resources are added to the copy list. Before writing, any '.delete' marker that
 * DeleteItemTask left for the same item is removed. With unique-id transfer on, an older file
 * named after a type's alias is removed too. Everything goes out as one copy request and, if
 * anything was deleted, one removal request, both tagged with the task's UniqueId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torrinex.CacheHandler.FileSystems;
using Torrinex.CacheHandler.Helpers;
using Torrinex.CacheHandler.Messaging;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Helpers;
using Umbraco.Courier.Core.Serialization;
using Umbraco.Courier.ItemProviders;
using Umbraco.Courier.Persistence;
using IO = Umbraco.Courier.Core.Helpers.IO;
using File = System.IO.File;


namespace Torrinex.CacheHandler.Tasks
{
    public class ItemTask : BaseTask
    {        
        /// <summary>
        /// Each item is paired with the provider whose ExtractionDirectory decides the subfolder it
        /// is written to.
        /// </summary>
        private readonly Dictionary<Item, ItemProvider> _items;
        private readonly IFileSystem _fileSystem;
        private readonly IMessagingService _messagingService;        
        private readonly string _message;
        private readonly string _userEmail;
        private readonly string _userName;

        public ItemTask(IFileSystem fileSystem, IMessagingService messagingService, Dictionary<Item, ItemProvider> items, string message, string userEmail, string userName)
        {
            _fileSystem = fileSystem;
            _messagingService = messagingService;
            _items = items;
            _message = message;
            _userEmail = userEmail;
            _userName = userName;

            // This is a unique ID we can use to stop duplication of messages
            UniqueId = Guid.NewGuid();
        }

        public override void Run()
        {
            var filesToCopy = new List<string>();
            var filesToRemove = new List<string>();
            foreach (var item in _items)
            {
                var jobId = item.Key.ItemId.Id;
                var fileName = IO.SanitizeFileName(jobId) + "." + Settings.fileExt;
                // The subfolder is created on demand so the write below has a target directory.
                var path = Path.Combine(_fileSystem.AbsoluteCacheDataFolderPath, item.Value.ExtractionDirectory);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                var dataFile = Path.Combine(path, fileName);
                var deleteFile = dataFile + ".delete";

                // We can always remove the delete file below even if not applicable because it's not commited to Umbraco
                if (File.Exists(deleteFile))
                {
                    // The marker is deleted locally first and queued for removal only if it
                    // existed.
                    File.Delete(deleteFile);
                    filesToRemove.Add(deleteFile);
                }

                // Umbraco v7.1 backwards compatibility - old content types were called [alias].courier. By creating a temporary
                // helper object we can use the courier serializers to determine the contentype alias and if that file exists
                // remove it
                if (UmbracoCompatibilityHelper.TransferContentTypesByUniqueIds)
                {
                    string oldFilename = string.Empty;
                    if (item.Key.ItemId.ProviderId == ItemProviderIds.documentTypeItemProviderGuid)
                    {
                        // Only document, media and member types have an alias-named file; a
                        // document type with alias 'homePage' leaves 'homePage.courier' in the
                        // same folder. If the item is not of the expected class, the name stays
                        // empty and nothing is removed.
                        var documentTypeItem = item.Key as DocumentType;
                        if (documentTypeItem != null)
                        {
                            oldFilename = documentTypeItem.Alias + ".courier";
                        }
                    }
                    else if (item.Key.ItemId.ProviderId == ItemProviderIds.mediaTypeItemProviderGuid)
                    {
                        var mediaTypeItem = item.Key as MediaType;
                        if (mediaTypeItem != null)
                        {
                            oldFilename = mediaTypeItem.Alias + ".courier";
                        }
                    }
                    else if (item.Key.ItemId.ProviderId == ItemProviderIds.memberTypeItemProviderGuid)
                    {
                        var memberTypeItem = item.Key as MemberType;
                        if (memberTypeItem != null)
                        {
                            oldFilename = memberTypeItem.Alias + ".courier";
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(oldFilename))
                    {
                        var oldPath = Path.Combine(path, oldFilename);
                        if (File.Exists(oldPath))
                        {
                            File.Delete(oldPath);
                            filesToRemove.Add(oldPath);
                        }
                    }
                }

                // The item's runtime type is passed to the serializer together with the item.
                var ser = Serializer.Serialize(item.Key, item.Key.GetType());
                _fileSystem.CopyBlobToDestination(ser, dataFile);
                // The item's resource paths, mapped through Context.Current.MapPath, are queued
                // after the data file.
                filesToCopy.Add(dataFile);

                // Map and upload any resources as well
                filesToCopy.AddRange(item.Key.Resources.Select(resource => Context.Current.MapPath(resource.PackageFromPath)));
            }

            // Local writes and deletes happen even without a messaging service; only the commit
            // requests depend on it.
            if (_messagingService != null)
            {
                _messagingService.SendCopyAndCommitRequest(this.UniqueId, filesToCopy, _message, _userEmail, _userName);

                if (filesToRemove.Any())
                {
                    _messagingService.SendRemoveAndCommitRequest(this.UniqueId, filesToRemove, _message, _userEmail, _userName);
                }
            }
        }

        public override void Cancel()
        {
        }        
    }
}
