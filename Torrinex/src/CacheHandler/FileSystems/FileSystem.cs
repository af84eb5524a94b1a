/*
 * Resolves the folders and marker files of a site from a single root directory and offers small
 * disk helpers for Courier revision files. Each absolute path is the root combined with a fixed
 * relative path. The manifest path also depends on the workspace type, which is found as a marker
 * file in an environment folder beside the root. The obsolete copy, delete and tracking methods
 * forward to handler methods given to the constructor as reflection objects, and do nothing when
 * that pair was not given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Torrinex.CacheHandler.Managers;
using Torrinex.CacheHandler.Messaging;
using Torrinex.CacheHandler.Models;
using Umbraco.Courier.Core.Logging;
using Settings = Umbraco.Courier.Core.Settings;

namespace Torrinex.CacheHandler.FileSystems
{
    internal class FileSystem : IFileSystem
    {
        /// <summary>
        /// Only the root is set, so every reflection handler field stays null and the obsolete
        /// forwarding methods do nothing.
        /// </summary>
        public FileSystem(string root)
        {
            _wwwrootDirectory = root;
        }

        /// <summary>
        /// The shorter constructors chain to the full one, passing null for the handler pairs they
        /// leave out.
        /// </summary>
        public FileSystem(string root, object copyHandlerInstance, MethodInfo copyHandleMethod, object deleteHandlerInstance, MethodInfo deleteHandleMethod)
            : this(root, copyHandlerInstance, copyHandleMethod, deleteHandlerInstance, deleteHandleMethod, null, null)
        { }

        public FileSystem(string root, object copyHandlerInstance, MethodInfo copyHandleMethod, object deleteHandlerInstance, MethodInfo deleteHandleMethod, object trackExtractionHandlerInstance, MethodInfo trackExtractionHandleMethod)
            : this(root, copyHandlerInstance, copyHandleMethod, deleteHandlerInstance, deleteHandleMethod, trackExtractionHandlerInstance, trackExtractionHandleMethod, null, null)
        { }

        public FileSystem(string root, object copyHandlerInstance, MethodInfo copyHandleMethod, 
            object deleteHandlerInstance, MethodInfo deleteHandleMethod, object trackExtractionHandlerInstance, 
            MethodInfo trackExtractionHandleMethod, object trackRetryExtractionHandlerInstance, MethodInfo trackRetryExtractionHandleMethod)
        {
            _wwwrootDirectory = root;

            _copyHandlerInstance = copyHandlerInstance;
            _copyHandleMethod = copyHandleMethod;

            _deleteHandlerInstance = deleteHandlerInstance;
            _deleteHandleMethod = deleteHandleMethod;

            _trackExtractionHandlerInstance = trackExtractionHandlerInstance;
            _trackExtractionHandleMethod = trackExtractionHandleMethod;

            _trackRetryExtractionHandlerInstance = trackRetryExtractionHandlerInstance;
            _trackRetryExtractionHandleMethod = trackRetryExtractionHandleMethod;
        }

        private readonly string _wwwrootDirectory;

        #region Directories

        public string AbsoluteEnvironmentFolderPath
        {
            get
            {
                // GetFullPath resolves the '..', so a root of C:\site\wwwroot gives
                // C:\site\environment.
                return Path.GetFullPath(Path.Combine(_wwwrootDirectory, @"..\environment"));
            }
        }
        
        /// <summary>
        /// Returns the relative /data folder
        /// </summary>
        public string RelativeDataFolder
        {
            get
            {
                return "data";
            }
        }

        public string RelativeCacheDataFolder
        {
            get
            {
                // Backslash separators are written into these strings, so the combined paths use
                // Windows separators.
                return "data\\Revision";
            }
        }

        public string RelativeRestoreDataFolder
        {
            get
            {
                return @"app_data\courier\revisions\_restore";
            }
        }

        public string RelativeBackofficeUserFolder
        {
            get
            {
                return @"data\backoffice\users";
            }
        }


        /// <summary>
        /// Returns the absolute root /wwwroot folder
        /// </summary>
        public string AbsoluteRootPath
        {
            get
            {
                return _wwwrootDirectory;
            }
        }

        /// <summary>
        /// For relative deployer
        /// </summary>
        public string AbsoluteDeployMarkerPath
        {
            get
            {
                return Path.Combine(_wwwrootDirectory, RelativeDataFolder, @"deploy");
            }
        }
        
        /// <summary>
        /// For relative deployer
        /// </summary>
        public string AbsoluteDeployProgressMarkerPath
        {
            get
            {
                return Path.Combine(_wwwrootDirectory, RelativeDataFolder, @"deploy-progress");
            }
        }

        /// <summary>
        /// For relative deployer
        /// </summary>
        public string AbsoluteDeployCompleteMarkerPath
        {
            get
            {
                return Path.Combine(_wwwrootDirectory, RelativeDataFolder,  @"deploy-complete");
            }
        }

        /// <summary>
        /// For relative deployer
        /// </summary>
        public string AbsoluteDeployFailedMarkerPath
        {
            get
            {
                return Path.Combine(_wwwrootDirectory, RelativeDataFolder, @"deploy-failed");
            }
        }

        /// <summary>
        /// For relative deployer
        /// </summary>
        public string AbsoluteDeploymentManifestPath
        {
            get
            {
                // For example, a Local workspace gives {root}\data\local.manifest.
                var workspaceType = this.GetCurrentWorkspaceType();
                // if there's no current workspace type
                //  then fallback to the standard deployment.manifest
                if (workspaceType != null)
                {
                    return Path.Combine(_wwwrootDirectory, 
                        RelativeDataFolder, 
                        workspaceType.Value.ToString().ToLowerInvariant()+ ".manifest");
                }

                return Path.Combine(_wwwrootDirectory, RelativeDataFolder, @"deployment.manifest");
            }
        }

        /// <summary>
        /// Get /data folder
        /// </summary>
        public string AbsoluteDataFolderPath
        {
            get
            {
                return Path.Combine(_wwwrootDirectory, RelativeDataFolder);
            }
        }

        /// <summary>
        /// Get /data/Revision folder
        /// </summary>
        public string AbsoluteCacheDataFolderPath
        {
            get
            {
                return Path.Combine(_wwwrootDirectory, RelativeCacheDataFolder);
            }
        }

        public string AbsoluteRestoreDataFolderPath
        {
            get
            {
                return Path.Combine(_wwwrootDirectory, RelativeRestoreDataFolder);
            }
        }
        public string AbsoluteBackofficeUserFolder
        {
            get
            {
                return Path.Combine(_wwwrootDirectory, RelativeBackofficeUserFolder);
            }
        }
        
        #endregion

        /// <summary>
        /// Renames the '.courier' file extension to a '.courier.delete' to perform a delete operation later.
        /// 
        /// This is thanks to templates being used by older versions of Umbraco after a delete operation caused 
        /// a file to lock / crash forcing an Umbraco restart.
        /// </summary>
        /// <param name="name">'ATemplate.courier'</param>
        /// <param name="newName">'ATemplate.courier.delete'</param>
        /// <param name="fullName">'{wwwroot}/data/Revision/templates/ATemplate.courier'</param>
        /// <returns>New filepath</returns>
        public string RenameFile(string name, string newName, string fullName)
        {
            // Replace changes every occurrence of name in the full path. With name
            // 'ATemplate.courier' and fullName '…\templates\ATemplate.courier', only the last
            // segment matches and becomes 'ATemplate.courier.delete'.
            var newPath = fullName.Replace(name, newName);

            // Remove any possibily leftover .delete file after a previous delete
            if (File.Exists(newPath))
            {
                File.Delete(newPath);
            }

            if (!File.Exists(newPath))
            {
                File.Move(fullName, newPath);
            }

            // After a successful Move the source is already gone; this removes it only if it still
            // exists.
            if (File.Exists(fullName))
            {
                File.Delete(fullName);
            }

            return newPath;
        }

        public int GetCourierItemCount()
        {
            var dir = new DirectoryInfo(AbsoluteCacheDataFolderPath);
            if (!dir.Exists)
            {
                // A missing cache folder is created and reported as zero items, unlike
                // GetCourierDocumentCount, which does not create its folder.
                dir.Create();

                return 0;
            }

            // Counts *.courier files in the cache folder and all of its subfolders.
            var files = dir.GetFiles("*.courier", SearchOption.AllDirectories);
            return files.Count();
        }

        public int GetCourierDocumentCount()
        {
            var path = Path.Combine(this.AbsoluteCacheDataFolderPath, "documents");
            var dir = new DirectoryInfo(path);
            if (!dir.Exists)
            {
                return 0;
            }

            var files = dir.GetFiles("*.courier", SearchOption.AllDirectories);
            return files.Count();
        }
        
        /// <summary>
        /// Blob body is the upload contents to save to disk.
        /// </summary>
        /// <param name="blob"></param>
        /// <param name="filePath"></param>
        public void CopyBlobToDestination(byte[] blob, string filePath)
        {
            // A null or empty blob writes nothing, so no empty file is created.
            if (blob != null && blob.Length > 0)
            {
                // The write is tried up to 3 times, 250 ms apart.
                OperationManager.Attempt(() => File.WriteAllBytes(filePath, blob), 3, 250);
            }
        }

        /// <summary>
        /// Obsolete with error set to true, so any call to it from code being compiled fails to
        /// build.
        /// </summary>
        [Obsolete("Use MessagingService instead", true)]
        public void CopyCourierItems(Guid correlationId, List<string> sourceFiles, string message)
        {
            // Forwards with an empty user email and user name.
            CopyCourierItems(correlationId, sourceFiles, message, string.Empty, string.Empty);
        }
        
        [Obsolete("Use MessagingService instead", true)]
        public void CopyCourierItems(Guid correlationId, List<string> sourceFiles, string message, string userEmail, string userName)
        {
            // OK, so instead of referencing two pieces of tightly coupled code, we'll use reflection to complete these operations
            if (this._copyHandlerInstance != null && this._copyHandleMethod != null)
            {
                // The handler method must take (Guid, root string, List<string>, message, email,
                // name) in this order. Invoke wraps any exception thrown by the handler in
                // TargetInvocationException.
                this._copyHandleMethod.Invoke(
                    this._copyHandlerInstance,
                    new object[] { correlationId, this.AbsoluteRootPath, sourceFiles, message, userEmail, userName });
            }
        }

        [Obsolete("Use MessagingService instead", true)]
        public void DeleteCourierItems(Guid correlationId, List<string> sourceFiles, string message)
        {
            DeleteCourierItems(correlationId, sourceFiles, message, string.Empty, string.Empty);
        }

        [Obsolete("Use MessagingService instead", true)]
        public void DeleteCourierItems(Guid correlationId, List<string> sourceFiles, string message, string userEmail, string userName)
        {
            // OK, so instead of referencing two pieces of tightly coupled code, we'll use reflection to complete these operations
            if (this._deleteHandlerInstance != null && this._deleteHandleMethod != null)
            {
                this._deleteHandleMethod.Invoke(
                    this._deleteHandlerInstance,
                    new object[] { correlationId, this.AbsoluteRootPath, sourceFiles, message, userEmail, userName });
            }
        }


        /// <summary>
        /// Handler pairs for the reflection calls; each is null unless it was passed to the
        /// constructor.
        /// </summary>
        private readonly MethodInfo _copyHandleMethod;
        private readonly object _copyHandlerInstance;
        private readonly MethodInfo _deleteHandleMethod;
        private readonly object _deleteHandlerInstance;
        private readonly MethodInfo _trackExtractionHandleMethod;
        private readonly object _trackExtractionHandlerInstance;
        private readonly MethodInfo _trackRetryExtractionHandleMethod;
        private readonly object _trackRetryExtractionHandlerInstance;

        public bool RelativeFilePathExists(string filePath)
        {
            // filePath is taken relative to the root; a rooted filePath makes Path.Combine ignore
            // the root.
            return File.Exists(Path.Combine(_wwwrootDirectory, filePath));
        }

        /// <summary>
        /// Returns the current workspace type from the environment file
        /// </summary>
        public WorkspaceType? GetCurrentWorkspaceType()
        {
            var type = typeof(WorkspaceType);

            // Enum.GetNames returns the names in enum value order, so when marker files exist for
            // several types, the first one in that order wins. A marker is a file named exactly
            // like the enum member.
            foreach (var name in Enum.GetNames(type))
            {
                var fi = Path.Combine(AbsoluteEnvironmentFolderPath, name);
                if (File.Exists(fi))
                {
                    return (WorkspaceType)Enum.Parse(type, name);
                }
            }

            // fallback to local
            return WorkspaceType.Local;
        }

        #region Tracking

        [Obsolete("Use MessagingService instead", true)]
        public void TrackExtraction(Guid correlationId, TrackingActions trackingAction, TrackingLabels trackingLabel = TrackingLabels.Courier)
        {
            // Tracking runs only when the Courier setting enables it and both handler objects were
            // given. The enums are passed to the handler as their names.
            if (Settings.EnableExtractionTracking)
            {
                if (this._trackExtractionHandlerInstance != null && this._trackExtractionHandleMethod != null)
                {
                    var action = trackingAction.ToString();
                    var label = trackingLabel.ToString();

                    this._trackExtractionHandleMethod.Invoke(
                        this._trackExtractionHandlerInstance,
                        new object[] { correlationId, action, label });
                }
            }
        }

        [Obsolete("Use MessagingService instead", true)]
        public void TrackRetryExtraction(Guid correlationId, TrackingActions trackingAction, TrackingLabels trackingLabel = TrackingLabels.Courier)
        {
            if (Settings.EnableExtractionTracking)
            {
                // Same checks as TrackExtraction, but forwards to the retry handler pair.
                if (this._trackRetryExtractionHandlerInstance != null && this._trackRetryExtractionHandleMethod != null)
                {
                    var action = trackingAction.ToString();
                    var label = trackingLabel.ToString();

                    this._trackRetryExtractionHandleMethod.Invoke(
                        this._trackRetryExtractionHandlerInstance,
                        new object[] { correlationId, action, label });
                }
            }
        }
        #endregion
    }
}
