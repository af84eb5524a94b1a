/*
 * Holds one process-wide background task runner and passes added tasks to it; disposing this
 * object disposes the runner.
 */
using Torrinex.CacheHandler.Tasks;
using Umbraco.Core;
using Umbraco.Courier.Core;

namespace Torrinex.CacheHandler.Managers
{
    /// <summary>
    /// The singleton class for managing adding/processing/notifying on tasks
    /// </summary>
    internal sealed class TaskManager : DisposableObject
    {
        private readonly BackgroundTaskRunner<ITask> _taskRunner =
            new BackgroundTaskRunner<ITask>(true, true);

        private TaskManager()
        {
            
        }

        public void Add(ITask task)
        {
            _taskRunner.Add(task);
        }

        #region Singleton

        /// <summary>
        /// Built once when the type is initialised, and the private constructor keeps it the only
        /// instance.
        /// </summary>
        private static readonly TaskManager SingletonInstance = new TaskManager();

        public static TaskManager Instance
        {
            get { return SingletonInstance; }
        }

        #endregion

        protected override void DisposeResources()
        {
            _taskRunner.Dispose();
        }
    }
}
