/*
 * Describes the file-system service that the cache handler depends on. It exposes relative and
 * absolute folder paths, deploy marker paths and the deployment manifest path. It also offers blob
 * copying, renaming, item and document counts, a check that a relative path exists, and a lookup
 * of the current workspace type. The copy, delete and tracking members are kept but blocked from
 * use.
 */
using System;
using System.Collections.Generic;

namespace Torrinex.CacheHandler.FileSystems
{
    using Messaging;
    using Models;
    
    /// <summary>
    /// The FileSystem interface.
    /// </summary>
    public interface IFileSystem
    {
        string RelativeDataFolder { get; }

        string RelativeCacheDataFolder { get; }

        string RelativeRestoreDataFolder { get; }

        string RelativeBackofficeUserFolder { get; }

        string AbsoluteRootPath { get; }

        string AbsoluteDeployMarkerPath { get; }

        string AbsoluteDeployProgressMarkerPath { get; }

        string AbsoluteDeployCompleteMarkerPath { get; }

        string AbsoluteDeployFailedMarkerPath { get; }

        string AbsoluteDataFolderPath { get; }

        string AbsoluteCacheDataFolderPath { get; }
        
        string AbsoluteRestoreDataFolderPath { get; }

        string AbsoluteBackofficeUserFolder { get; }

        string AbsoluteDeploymentManifestPath { get; }

        void CopyBlobToDestination(byte[] blob, string filePath);

        /// <summary>
        /// Obsolete with error set to true, so any call to these members fails to compile.
        /// Implementations must still define them to satisfy the interface.
        /// </summary>
        [Obsolete("Use MessagingService instead", true)]
        void CopyCourierItems(Guid correlationId, List<string> sourceFiles, string message);

        [Obsolete("Use MessagingService instead", true)]
        void CopyCourierItems(Guid correlationId, List<string> sourceFiles, string message, string userEmail, string userName);

        [Obsolete("Use MessagingService instead", true)]
        void DeleteCourierItems(Guid correlationId, List<string> sourceFiles, string message);

        [Obsolete("Use MessagingService instead", true)]
        void DeleteCourierItems(Guid correlationId, List<string> sourceFiles, string message, string userEmail, string userName);
        
        [Obsolete("Use MessagingService instead", true)]
        void TrackExtraction(Guid correlationId, TrackingActions trackingAction, TrackingLabels trackingLabel = TrackingLabels.Courier);

        [Obsolete("Use MessagingService instead", true)]
        void TrackRetryExtraction(Guid correlationId, TrackingActions trackingAction, TrackingLabels trackingLabel = TrackingLabels.Courier);

        string RenameFile(string name, string newName, string fullName);

        int GetCourierItemCount();
        
        int GetCourierDocumentCount();

        bool RelativeFilePathExists(string filePath);
        
        /// <summary>
        /// The nullable return lets an implementation report that no workspace type applies instead
        /// of picking a default.
        /// </summary>
        WorkspaceType? GetCurrentWorkspaceType();
    }
}
