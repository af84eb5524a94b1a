/*
 * Shared base for Courier tasks that holds an id and queued, started and ended times. Run and
 * Cancel are left to subclasses, and Dispose stamps Ended with the local time.
 */
using System;
using Umbraco.Courier.Core.Interfaces;

namespace Torrinex.CacheHandler.Tasks
{
    public abstract class BaseTask : ITask
    {
        public Guid UniqueId { get; protected set; }
        public DateTime Queued { get; set; }
        public DateTime Started { get; set; }
        public DateTime Ended { get; set; }
        public abstract void Run();
        public abstract void Cancel();

        public virtual void Dispose()
        {
            Ended = DateTime.Now;
        }
    }
}
