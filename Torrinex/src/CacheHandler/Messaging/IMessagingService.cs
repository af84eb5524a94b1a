using System;
using System.Collections.Generic;

namespace Torrinex.CacheHandler.Messaging
{
	/// <summary>
	/// Sends file and tracking requests to the messaging service receiver queue instead of acting
	/// on the file system directly.
	/// </summary>
	public interface IMessagingService
	{
		/// <summary>
		/// Sends the CopyAndCommitRequest to the messagingService receiver queue.
		/// </summary>
		/// <param name="correlationId">The correlation id.</param>
		/// <param name="files">The files to be copied and committed.</param>
		/// <param name="commitMessage">The commit message.</param>
		/// <param name="userEmail">The user's email address.</param>
		/// <param name="userName">The user's full name.</param>
		void SendCopyAndCommitRequest(Guid correlationId, List<string> files, string commitMessage, string userEmail, string userName);

		/// <summary>
		/// Sends the RemoveAndCommitRequest to the messaging service receiver queue.
		/// </summary>
		/// <param name="correlationId">The correlation id.</param>
		/// <param name="files">The files to be removed and committed.</param>
		/// <param name="commitMessage">The commit message.</param>
		/// <param name="userEmail">The user's email address.</param>
		/// <param name="userName">The user's full name.</param>
		void SendRemoveAndCommitRequest(Guid correlationId, List<string> files, string commitMessage, string userEmail, string userName);

        /// <summary>
        /// Sends the TrackingRequest to the messaging service receiver queue.
        /// </summary>
        /// <param name="correlationId">The correlation id.</param>
        /// <param name="action">The tracking action.</param>
        /// <param name="trackingLabel">The tracking label.</param> 
        /// <remarks>Defaults the tracking label to "Courier" if no label was passed.</remarks>
        void SendTrackingRequest(Guid correlationId, TrackingActions action, TrackingLabels trackingLabel = TrackingLabels.Courier);

		/// <summary>
		/// Sends the RetryTrackingRequest to the messaging service receiver queue.
		/// </summary>
		/// <param name="correlationId">The correlation id.</param>
		/// <param name="action">The tracking action.</param>
		/// <param name="trackingLabel">The tracking label.</param>
		void SendRetryTrackingRequest(Guid correlationId, TrackingActions action, TrackingLabels trackingLabel = TrackingLabels.Courier);
	}
}
