using System;
using System.Collections.Generic;
using System.IO;
using Torrinex.CacheHandler.FileSystems;
using Torrinex.CacheHandler.Messaging;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Helpers;
using Umbraco.Courier.Core.Logging;
using Settings = Umbraco.Courier.Core.Settings;

namespace Torrinex.CacheHandler.Tasks
{
    public class DeleteItemTask : BaseTask
    {
        private readonly ItemIdentifier _itemId;
        private readonly ItemProvider _itemProvider;
        private readonly IFileSystem _fileSystem;
        private readonly IMessagingService _messagingService;
        private readonly string _message;
        private readonly string _userEmail;
        private readonly string _userName;

        public DeleteItemTask(IFileSystem fileSystem, IMessagingService messagingService, ItemIdentifier itemId, ItemProvider itemProvider, string message, string userEmail, string userName)
        {
            _fileSystem = fileSystem;
            _messagingService = messagingService;
            _itemId = itemId;
            _itemProvider = itemProvider;
            _message = message;
            _userEmail = userEmail;
            _userName = userName;

            // This is a unique ID we can use to stop duplication of messages
            UniqueId = Guid.NewGuid();
        }

        public override void Run()
        {
            var jobId = _itemId.Id;
            // The name is built the same way ItemTask builds it, so the same cache file is found.
            var fileName = IO.SanitizeFileName(jobId) + "." + Settings.fileExt;
            var dataFilePath = Path.Combine(_fileSystem.AbsoluteCacheDataFolderPath, _itemProvider.ExtractionDirectory, fileName);
            var filesToRemove = new List<string>
                {
                    dataFilePath
                };
            var deleteFilePath = dataFilePath + ".delete";

            CourierLogHelper.Info<DeleteItemTask>("Deleting " + fileName);

            // Content and media nodes also have a properties file with the same name, and it has
            // to go too.
            if (_itemProvider.Id == ItemProviderIds.documentItemProviderGuid)
            {
                // Add the properties file name also if it's a content node
                var propertiesFilePath = Path.Combine(_fileSystem.AbsoluteCacheDataFolderPath, "properties", fileName);
                filesToRemove.Add(propertiesFilePath);
            }
            else if (_itemProvider.Id == ItemProviderIds.mediaItemProviderGuid)
            {
                // Add the properties file name also if it's a media node
                var propertiesFilePath = Path.Combine(_fileSystem.AbsoluteCacheDataFolderPath, "mediaproperties", fileName);
                filesToRemove.Add(propertiesFilePath);
            }

            // Store files locally
            foreach (var file in filesToRemove)
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }

            // These checks use the provider ID of the item, while the ones above use the provider
            // object.
            if (_itemId.ProviderId == ItemProviderIds.documentItemProviderGuid || _itemId.ProviderId == ItemProviderIds.mediaItemProviderGuid)
            {
                // Only if we haven't already marked this node for deletion (possible with recycle bin) we need to create a temporary
                // file so we have enough artifacts to load the id of the deleted item
                if (!File.Exists(deleteFilePath))
                {
                    // An empty ".delete" marker keeps the ID of the deleted item available;
                    // ItemTask removes it if the item is saved again.
                    File.WriteAllText(deleteFilePath, string.Empty);

                    if (_messagingService != null)
                    {
                        // The marker is copied only when it is first created, so a repeat delete
                        // sends only the removal request.
                        _messagingService.SendCopyAndCommitRequest(this.UniqueId, new List<string> { deleteFilePath }, _message, _userEmail, _userName);
                    }
                }
            }

            if (_messagingService != null)
            {
                // The removal request is sent even when the files were already missing locally.
                _messagingService.SendRemoveAndCommitRequest(this.UniqueId, filesToRemove, _message, _userEmail, _userName);
            }
        }

        public override void Cancel()
        {
        }
    }
}
