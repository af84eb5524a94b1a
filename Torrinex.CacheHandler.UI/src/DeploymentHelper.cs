using Umbraco.Courier.Core;
using Umbraco.Courier.RepositoryProviders;

namespace Torrinex.CacheHandler.UI
{
    using System.Net.Http;
    using Umbraco.Courier.Core.Interfaces;
    using Models;
    using System;

    /// <summary>
    /// Handles repositories etc. for deployment actions
    /// </summary>
    static internal class DeploymentHelper
    {
        /// <summary>
        /// Gets the target repository.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="localDomain">The local domain.</param>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        internal static Repository GetTargetRepository(ExecutionContext context, string localDomain, int user = 0)
        {
            // When there is no next environment, the target URL is an empty string rather than
            // null.
            var helper = new EnvironmentHelper(localDomain);
            var targetUrl = helper.GetNextEnvironment() == null ? "" : helper.GetNextEnvironment().Value;

            return CreateRepository(context, user, targetUrl);
        }

        /// <summary>
        /// Gets the pull repository.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="localDomain">The local domain.</param>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        internal static Repository GetPullRepository(ExecutionContext context, string localDomain, int user = 0)
        {
            var helper = new EnvironmentHelper(localDomain);
            var pullEnvironment = helper.GetPullEnvironment();
            // Uses the pull environment if one is configured, then the next environment, and
            // otherwise an empty string.
            var upstream = pullEnvironment == null ? helper.GetNextEnvironment() == null ? "" : helper.GetNextEnvironment().Value : pullEnvironment.Value;
            return CreateRepository(context, user, upstream);
        }

        /// <summary>
        /// Creates the repository.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="user">The user.</param>
        /// <param name="targetUrl">The target URL.</param>
        /// <returns></returns>
        internal static Repository CreateRepository(ExecutionContext context, int user, string targetUrl)
        {
            var courierProvider = new CourierWebserviceRepositoryProvider(context, user, targetUrl);
            var targetRepo = new Repository(courierProvider);
            return targetRepo;
        }

        /// <summary>
        /// Tasks the entry to task.
        /// </summary>
        /// <param name="taskEntry">The task entry.</param>
        /// <returns></returns>
        internal static TaskStatus TaskEntryToTask(this TaskManager.TaskEntry taskEntry)
        {
            // Complete is always true for a task entry taken from the TaskManager. Error is set
            // only when the entry holds an exception.
            var model = new TaskStatus
            {
                CurrentActivity = taskEntry.Message,
                Done = taskEntry.Progress,
                Description = taskEntry.FriendlyName,
                Id = taskEntry.UniqueId,
                Name = taskEntry.TaskType,
                Complete = true
            };
            if (taskEntry.Exception != null)
            {
                model.Exception = taskEntry.Exception.ToString();
                model.Error = true;
            }

            return model;
        }


        /// <summary>
        /// Itasks to task.
        /// </summary>
        /// <param name="itask">The itask.</param>
        /// <returns></returns>
        internal static TaskStatus ItaskToTask(this IRevisionTask itask)
        {
            // Complete needs both a completion time and every item done. For example, 10 of 10
            // items with Completed still at MinValue gives false.
            var model = new TaskStatus
            {
                Complete = itask.Completed != DateTime.MinValue && itask.TotalRevisionItems == itask.CompletedRevisionItems,
                Total = itask.TotalRevisionItems,
                Done = itask.CompletedRevisionItems,
                CurrentActivity = itask.CurrentActivity,
                Id = itask.UniqueId,
                Name = itask.GetType().ToString(),
                Description = itask.TaskDescription
            };

            return model;
        }


    }
}
