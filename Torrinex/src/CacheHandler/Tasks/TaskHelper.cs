/*
 * Lazily yields the default pre-deployment tasks: one NormalizeMemberTypeGuidsOnExtractionTask
 * built from the context, repositories and data folder, with a new UniqueId each time the sequence
 * is enumerated.
 */
using System;
using System.Collections.Generic;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Interfaces;

namespace Torrinex.CacheHandler.Tasks
{
    internal class TaskHelper
    {
        public static IEnumerable<IRevisionTask> CreateDefaultPreDeploymentTasks(ExecutionContext ctx, Repository source, Repository dest, string dataFolder)
        {
            yield return new NormalizeMemberTypeGuidsOnExtractionTask(
                ctx,
                source, dest, dataFolder)
            {
                UniqueId = Guid.NewGuid()
            };
        }
    }
}
