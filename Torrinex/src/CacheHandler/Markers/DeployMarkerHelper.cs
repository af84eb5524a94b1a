/*
 * Records deploy state as marker files and reports it through the messaging service when one is
 * given. Progress, Complete and Failed each delete the other two state markers before writing
 * their own as a JSON PortalMessage that names the type argument as sender. A separate retry
 * marker in the data folder links two calls. A first Failed call with a task id writes it and
 * hands the retry callback to DelayFor. A later Failed call that finds it reports final failure, a
 * later Complete that finds it reports a successful retry, and either one removes it. Every file
 * operation runs inside OperationManager.Attempt.
 */
using System;
using System.IO;
using Umbraco.Courier.Core.Common.Extensions;
using Umbraco.Courier.Core.Logging;
using Torrinex.CacheHandler.FileSystems;
using Torrinex.CacheHandler.Managers;
using Torrinex.CacheHandler.Messaging;
using TrackingActions = Torrinex.CacheHandler.Messaging.TrackingActions;
using TrackingLabels = Torrinex.CacheHandler.Messaging.TrackingLabels;

namespace Torrinex.CacheHandler.Markers
{
    public class DeployMarkerHelper
    {
        private readonly IFileSystem _fileSystem;
        private readonly IMessagingService _messagingService;
        private readonly Action _retryCallback;
        /// <summary>
        /// Present only between a first failure carrying a task id and the next Complete or Failed
        /// call; NeedsDeploy treats it like the deploy marker.
        /// </summary>
        private readonly string _retryMarker;

        public DeployMarkerHelper(IFileSystem fileSystem, IMessagingService messagingService, Action retryCallback)
        {
            _fileSystem = fileSystem;
            _messagingService = messagingService;
            _retryCallback = retryCallback;
            _retryMarker = Path.Combine(_fileSystem.AbsoluteRootPath, _fileSystem.RelativeDataFolder, "deploy-retry");
        }

        public void Initialize()
        {
            // Only the progress marker is cleared; complete and failed markers from an earlier run
            // remain.
            OperationManager.Attempt(() => RemoveMarker(_fileSystem.AbsoluteDeployProgressMarkerPath), 3, 250);
        }

        public void Complete<T>(string message = "")
        {
            var portalMessage = new PortalMessage { Sender = typeof(T).ToString(), Message = message };
            OperationManager.Attempt(() =>
            {
                RemoveMarker(_fileSystem.AbsoluteDeployFailedMarkerPath);
                RemoveMarker(_fileSystem.AbsoluteDeployProgressMarkerPath);
                File.WriteAllText(_fileSystem.AbsoluteDeployCompleteMarkerPath, portalMessage.ToJson());

                // A null messaging service is tolerated throughout this class; tracking is then
                // skipped while the marker files are still written.
                if (_messagingService != null)
                {
                    _messagingService.SendTrackingRequest(Guid.NewGuid(), TrackingActions.Succeeded, TrackingLabels.Courier);
                }

                // Reaching Complete with the retry marker present means the retried deploy
                // succeeded, so a retry success is reported on top of the ordinary success.
                if (File.Exists(_retryMarker))
                {
                    RemoveMarker(_retryMarker);
                    if (_messagingService != null)
                    {
                        _messagingService.SendRetryTrackingRequest(Guid.NewGuid(), TrackingActions.Succeeded, TrackingLabels.Courier);
                    }
                }
            }, 3, 250);

        }

        public void Progress<T>(string message = "")
        {
            var portalMessage = new PortalMessage { Sender = typeof(T).ToString(), Message = message };
            OperationManager.Attempt(() =>
            {
                RemoveMarker(_fileSystem.AbsoluteDeployCompleteMarkerPath);
                RemoveMarker(_fileSystem.AbsoluteDeployFailedMarkerPath);
                File.WriteAllText(_fileSystem.AbsoluteDeployProgressMarkerPath, portalMessage.ToJson());
            }, 3, 250);

        }

        /// <summary>
        /// Mark the deploy as failed
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="message"></param>
        /// <param name="exception"></param>
        /// <param name="taskId">The id of the task to use when retrying the clone. Id of Guid.Empty indicates that the retry flow should not be used</param>
        /// <param name="label"></param>
        public void Failed<T>(string message, Exception exception, Guid taskId, TrackingLabels label = TrackingLabels.Unknown)
        {
            var portalMessage = new PortalMessage { Sender = typeof(T).ToString(), Message = message, Ex = exception };
            OperationManager.Attempt(() =>
            {
                RemoveMarker(_fileSystem.AbsoluteDeployCompleteMarkerPath);
                RemoveMarker(_fileSystem.AbsoluteDeployProgressMarkerPath);
                File.WriteAllText(_fileSystem.AbsoluteDeployFailedMarkerPath, portalMessage.ToJson());

                //if the retry marker exists then this is last attempt at a clone, and it's failed so delete the retry marker
                //and send a failure message to the messaging service
                if (File.Exists(_retryMarker))
                {
                    RemoveMarker(_retryMarker);
                    CourierLogHelper.Info<DeployMarkerHelper>("Failed deployment after retrying");
                    if (_messagingService != null)
                    {
                        _messagingService.SendTrackingRequest(Guid.NewGuid(), TrackingActions.Failed, label);
                        _messagingService.SendRetryTrackingRequest(Guid.NewGuid(), TrackingActions.Failed, label);
                    }
                }
                //if we have a taskId then this is a new failed deployment and should be retried
                else if (taskId != Guid.Empty)
                {
                    // create the retry marker
                    var retryMessage = new RetryMessage
                        {
                            Retry = 1,
                            TaskId = taskId
                        };
                    // RetryMessage records Retry as 1 with the task id. The marker is written
                    // before the callback is scheduled, so the retried run's outcome takes the
                    // first branch here or the retry branch of Complete, never a second retry.
                    File.WriteAllText(_retryMarker, retryMessage.ToJson()); 
                    CourierLogHelper.Info<DeployMarkerHelper>("Retrying deployment");
                    _retryCallback.DelayFor(TimeSpan.FromMilliseconds(200));
                    if (_messagingService != null)
                    {
                        _messagingService.SendRetryTrackingRequest(Guid.NewGuid(), TrackingActions.Retry, label);
                    }
                }
                //if the taskId is sent over as empty then we skip the retry flow and send it as a failed deployment
                else if (taskId == Guid.Empty && _messagingService != null)
                {
                    _messagingService.SendTrackingRequest(Guid.NewGuid(), TrackingActions.Failed, label);   
                }
            }, 3, 250);
        }

        public void RemoveDeployMarker()
        {
            // Removes the deploy marker only; a pending retry marker stays, so NeedsDeploy can
            // still return true afterwards.
            OperationManager.Attempt(() => RemoveMarker(_fileSystem.AbsoluteDeployMarkerPath), 3, 250);
        }

        public bool NeedsDeploy()
        {
            // True while either the deploy marker or a pending retry marker exists.
            return File.Exists(_fileSystem.AbsoluteDeployMarkerPath) || File.Exists(_retryMarker);
        }

        private void RemoveMarker(string path)
        {
            // Wraps itself in its own Attempt, so the calls made inside the other methods' Attempt
            // blocks are nested; a missing file is a no-op.
            OperationManager.Attempt(() =>
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }, 3, 250);
        }
    }
}
