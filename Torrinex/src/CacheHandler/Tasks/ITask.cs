using Umbraco.Courier.Core.Interfaces;
using System;

namespace Torrinex.CacheHandler.Tasks
{
    /// <summary>
    /// The Task interface.
    /// </summary>
    public interface ITask : IBaseTask, IDisposable
    {
        /// <summary>
        /// The cancel.
        /// </summary>
        void Cancel();

        /// <summary>
        /// Queued, Started and Ended record when the task entered each stage.
        /// </summary>
        DateTime Queued { get; set; }

        DateTime Started { get; set; }

        DateTime Ended { get; set; }
    }
}
