/*
 * Sends file copy, removal and tracking requests over a one-way MSMQ Rebus bus. Each request
 * carries the site identifier, and the file requests also carry the site root and repository paths
 * worked out at start. Initialize must run first with a non-empty identifier: it resolves the
 * paths, then builds and starts the bus, whose routing comes from the MessageOwnership made in the
 * constructor. Every Send method reads these fields and the bus, so until a successful Initialize
 * they are null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torrinex.Messaging.Contracts.Messages;
using Rebus;
using Rebus.Configuration;
using Rebus.Logging;
using Rebus.Serialization.Json;
using Rebus.Transports.Msmq;
using Umbraco.Courier.Core.Logging;

namespace Torrinex.CacheHandler.Messaging
{
    /// <summary>
    /// The messaging service to communicated back to the repository handler.
    /// </summary>
    public class MessagingService : IMessagingService
    {
        private readonly IDetermineMessageOwnership _messageOwnership;
        private readonly BuiltinContainerAdapter _adapter;
        private string _siteIdentifier;
// ReSharper disable once InconsistentNaming
        private string _baseDirectory;
        private string _baseGitRepositoryPath;
        private IBus _bus;

        public MessagingService()
        {
            // The receiver input queue becomes the commit queue, and every request type sent here
            // is mapped to it.
            _messageOwnership = new MessageOwnership(CourierCloudConstants.ReceiverInputQueue, CourierCloudConstants.SenderInputQueue);
            _adapter = new BuiltinContainerAdapter();
        }

        /// <summary>
        /// Initialize the service.
        /// </summary>
        public void Initialize(string siteIdentifier)
        {
            // Returns early when the site has no identifier; the bus is then not started.
            if (string.IsNullOrEmpty(siteIdentifier))
            {
                CourierLogHelper.Warn<MessagingService>("MessagingService could NOT be initialized, because website could not be identified.");
                return;
            }

            _siteIdentifier = siteIdentifier;

            _baseDirectory = GetRootDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // Every 'wwwroot' in the root is replaced by 'repository' and trailing backslashes are
            // trimmed, so C:\sites\a\wwwroot becomes C:\sites\a\repository.
            _baseGitRepositoryPath = _baseDirectory.Replace("wwwroot", "repository").TrimEnd('\\');

            _bus = Configure.With(_adapter)
                .Logging(l => l.None())
                .Serialization(s => s.UseJsonSerializer()
                    .AddNameResolver(t =>
                    {
                        // Types under the contracts namespace are described with the fixed
                        // assembly name 'Torrinex.Messaging.Contracts' and their full type name;
                        // other types get null from this resolver.
                        if (!t.FullName.StartsWith("Torrinex.Messaging.Contracts"))
                            return null;
                        return new TypeDescriptor("Torrinex.Messaging.Contracts", t.FullName);
                    })
                )
                .Transport(t => t.UseMsmqInOneWayClientMode())
                .MessageOwnership(d => d.Use(_messageOwnership))
                .Subscriptions(s => s.StoreInMemory())
                .CreateBus()
                .Start();

            CourierLogHelper.Info<MessagingService>(string.Format("Initialized using '{0}' as root and '{1}' as repository paths", _baseDirectory, _baseGitRepositoryPath));
        }

        /// <summary>
        /// Requests that the following files are copied and committed.
        /// </summary>
        public void SendCopyAndCommitRequest(Guid correlationId, List<string> files, string commitMessage, string userEmail, string userName)
        {
            // Paths go as given, and the extended message is always empty.
            var copyAndCommitRequest = new CopyAndCommitFilesWithIdentifierRequest
            {
                    CorrelationId = correlationId.ToString(),
                    CommitMessage = commitMessage,
                    UserEmail = userEmail,
                    UserName = userName,
                    ExtendedMessage = string.Empty,
                    FilePaths = files,
                    WebsiteName = _siteIdentifier,
                    WebsiteRootPath = _baseDirectory,
                    GitRepositoryPath = _baseGitRepositoryPath
            };

            _bus.Send(copyAndCommitRequest);

            // The debug text is passed as a lambda, so the file list is not joined before the
            // call.
            CourierLogHelper.Debug<MessagingService>(() => string.Format("Requesting that the following files are copied and committed to the git repository: {0}\nWith correlation id: {1}", string.Join(", ", files), correlationId));
        }

        /// <summary>
        /// Requests that the standard removes and commits of the files.
        /// </summary>
        public void SendRemoveAndCommitRequest(Guid correlationId, List<string> files, string commitMessage, string userEmail, string userName)
        {
            // Carries the same fields as the copy request, minus the extended message.
            var removeAndCommitRequest = new RemoveAndCommitFilesWithIdentifierRequest
            {
                    CorrelationId = correlationId.ToString(),
                    CommitMessage = commitMessage,
                    UserEmail = userEmail,
                    UserName = userName,
                    FilePaths = files,
                    WebsiteName = _siteIdentifier,
                    WebsiteRootPath = _baseDirectory,
                    GitRepositoryPath = _baseGitRepositoryPath
            };

            _bus.Send(removeAndCommitRequest);

            CourierLogHelper.Debug<MessagingService>(() => string.Format("Requesting the removal of the following files: {0}\nWith correlation id: {1}", string.Join(", ", files), correlationId));
        }
        
        /// <summary>
        /// Requests the tracking from the main service.
        /// </summary>
        /// <param name="correlationId">The correlation id.</param>
        /// <param name="action">The action.</param>
        public void SendTrackingRequest(Guid correlationId, TrackingActions action, TrackingLabels trackingLabel = TrackingLabels.Courier)
        {
            // Tracking requests carry no paths or user, only the site, a fixed category and enum
            // names as strings, with the label 'Courier' by default.
            var request = new ExtractionTrackingRequest
            {
                CorrelationId = correlationId.ToString(),
                WebsiteName = _siteIdentifier,
                Category = CourierCloudConstants.CourierExtractionsCategory,
                Action = action.ToString(),
                Label = trackingLabel.ToString()
            };

            _bus.Send(request);
        }

        /// <summary>
        /// Send a retry request.
        /// </summary>
        /// <param name="correlationId">The correlation id.</param>
        /// <param name="action">The action.</param>
        /// <param name="trackingLabel">The tracking label.</param>
        public void SendRetryTrackingRequest(Guid correlationId, TrackingActions action, TrackingLabels trackingLabel = TrackingLabels.Courier)
        {
            // Differs from SendTrackingRequest only in the message type and its retry category.
            var request = new RetryExtractionTrackingRequest
            {
                CorrelationId = correlationId.ToString(),
                WebsiteName = _siteIdentifier,
                Category = CourierCloudConstants.CourierRetryExtractions,
                Action = action.ToString(),
                Label = trackingLabel.ToString()
            };

            _bus.Send(request);
        }

        /// <summary>
        /// Gets the website name based on the app pool environment variable.
        /// </summary>
        public static string GetWebsiteIdentifier()
        {
            // Returns null when the variable is unset, which makes Initialize return early and
            // leaves the bus unstarted.
            return Environment.GetEnvironmentVariable("APP_POOL_ID");
        }

        /// <summary>
        /// Get the root base directory from the code base.
        /// </summary>
        private static string GetRootDirectory(string codebase)
        {
           // A trailing separator is added so the Uri keeps the last folder and GetDirectoryName
           // returns the folder itself, not its parent.
           var separator = Path.DirectorySeparatorChar.ToString();
           var uri = codebase.EndsWith(separator) ? new Uri(codebase) : new Uri(codebase + separator);
           var localPath = uri.LocalPath;
           // With the added separator, C:\site\wwwroot\bin\ gives C:\site\wwwroot\bin.
           var workingDirectory = Path.GetDirectoryName(localPath);

           if (string.IsNullOrEmpty(workingDirectory))
           {
               // GetDirectoryName returns null for a bare drive root such as C:\.
               throw new DirectoryNotFoundException("No root directory could be resolved. Please ensure that your Umbraco solution is correctly configured.");
           }

            // Folders are compared whole, so a name like 'wwwroot2' does not count as 'wwwroot'.
            var folders = workingDirectory.Split(Path.DirectorySeparatorChar).ToList();

           if (folders.Contains("wwwroot") == false)
           {
               throw new DirectoryNotFoundException("No wwwroot folder could be found. Please ensure that your Umbraco solution is correctly configured.");
           }

           // Everything from the first 'bin' folder on is dropped, so C:\site\wwwroot\bin\x64
           // becomes C:\site\wwwroot; without a bin folder the directory is returned unchanged.
           if (folders.Contains("bin"))
           {
               var index = folders.IndexOf("bin");
               var countToRemove = folders.Count - index;
               folders.RemoveRange(index, countToRemove);

               return string.Join(separator, folders);
           }

           return workingDirectory;
        }
    }
}
