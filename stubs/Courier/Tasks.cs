// Stand-in for the deployment engine: tasks, the task manager that runs them one after another
// on a background thread, and the background runner.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Umbraco.Courier.Core.Interfaces;
using Umbraco.Courier.Core.Logging;

namespace Umbraco.Courier.Core.Interfaces
{
    /// <summary>
    /// Defines task interfaces and runs tasks on background threads. TaskManager is a singleton
    /// whose constructor starts one background thread draining a blocking queue. Add records the
    /// task in CurrentTasks, raises Added and enqueues it; the worker runs the task, disposes it if
    /// it is disposable, and stores a TaskEntry in ProcessedTasks under its UniqueId. The worker
    /// then removes the task from CurrentTasks and raises Completed, Cancelled (on
    /// OperationCanceledException) or Error, and any exception thrown by a handler is logged and
    /// swallowed. SequentialRevisionTaskList runs its tasks in order, lets the first exception
    /// escape, sums their item counts and forwards Cancel to the running task. BackgroundTaskRunner
    /// drains its own queue on a background thread, logging failures, until ShutDown stops further
    /// adds.
    /// </summary>
    public interface IBaseTask
    {
        Guid UniqueId { get; }
        void Run();
    }

    public interface IRevisionTask : IBaseTask
    {
        DateTime TimeStamp { get; }
        DateTime Completed { get; set; }
        int TotalRevisionItems { get; }
        int CompletedRevisionItems { get; }
        string CurrentActivity { get; }
        string TaskDescription { get; }
        void Cancel();
    }

    public interface IPackagingTarget
    {
        Item Package(ItemIdentifier itemId);
    }

    public interface IPackagingTarget2 : IPackagingTarget
    {
        Item[] Package(params ItemIdentifier[] itemIds);
        SystemItem[] GetDescendants(ItemIdentifier itemId);
    }
}

namespace Umbraco.Courier.Core.Tasks
{
    public abstract class BaseRevisionTask : IRevisionTask, IDisposable
    {
        protected BaseRevisionTask(ExecutionContext executionContext, Repository source, Repository destination)
        {
            ExecutionContext = executionContext;
            Source = source;
            Destination = destination;
            TimeStamp = DateTime.Now;
        }

        public Guid UniqueId { get; set; }
        public string RevisionAlias { get; set; }
        public string TaskDescription { get; set; }
        public string CurrentActivity { get; set; }
        public ExecutionContext ExecutionContext { get; private set; }
        public Repository Source { get; private set; }
        public Repository Destination { get; private set; }
        public int TotalRevisionItems { get; set; }
        public int CompletedRevisionItems { get; set; }
        public DateTime TimeStamp { get; private set; }
        public DateTime Completed { get; set; }

        public abstract void Run();

        public virtual void Cancel()
        {
        }

        public virtual void Dispose()
        {
        }
    }

    /// <summary>
    /// Runs its tasks in order; a failing task stops the list.
    /// </summary>
    public class SequentialRevisionTaskList : IRevisionTask
    {
        private IRevisionTask _current;

        public SequentialRevisionTaskList(List<IRevisionTask> tasks)
        {
            Tasks = tasks;
            UniqueId = Guid.NewGuid();
            TimeStamp = DateTime.Now;
        }

        public List<IRevisionTask> Tasks { get; private set; }
        public Guid UniqueId { get; set; }
        public DateTime TimeStamp { get; private set; }
        public DateTime Completed { get; set; }

        public int TotalRevisionItems
        {
            get { return Tasks.Sum(t => t.TotalRevisionItems); }
        }

        public int CompletedRevisionItems
        {
            get { return Tasks.Sum(t => t.CompletedRevisionItems); }
        }

        public string CurrentActivity
        {
            get { return _current == null ? "Waiting" : _current.CurrentActivity; }
        }

        public string TaskDescription
        {
            get { return _current == null ? string.Join(", ", Tasks.Select(t => t.TaskDescription)) : _current.TaskDescription; }
        }

        public void Run()
        {
            foreach (var task in Tasks)
            {
                _current = task;
                task.Run();
                task.Completed = DateTime.Now;
            }
        }

        public void Cancel()
        {
            if (_current != null)
                _current.Cancel();
        }
    }
}

namespace Umbraco.Courier.Core
{
    public class TaskEntryEventArgs : EventArgs
    {
        public TaskEntryEventArgs(TaskManager.TaskEntry task)
        {
            Task = task;
        }

        public TaskManager.TaskEntry Task { get; private set; }
    }

    /// <summary>
    /// Runs the added tasks one after another on a background thread. A task is in CurrentTasks
    /// from Add until it ends, then in ProcessedTasks.
    /// </summary>
    public class TaskManager
    {
        private static readonly TaskManager SingletonInstance = new TaskManager();
        private readonly BlockingCollection<IRevisionTask> _queue = new BlockingCollection<IRevisionTask>();

        private TaskManager()
        {
            CurrentTasks = new ConcurrentDictionary<Guid, IRevisionTask>();
            ProcessedTasks = new ConcurrentDictionary<Guid, TaskEntry>();
            new Thread(Work) { IsBackground = true, Name = "Courier task manager" }.Start();
        }

        public static TaskManager Instance
        {
            get { return SingletonInstance; }
        }

        public event EventHandler<TaskEntryEventArgs> Added;
        public event EventHandler<TaskEntryEventArgs> Completed;
        public event EventHandler<TaskEntryEventArgs> Error;
        public event EventHandler<TaskEntryEventArgs> Cancelled;

        public ConcurrentDictionary<Guid, IRevisionTask> CurrentTasks { get; private set; }

        public ConcurrentDictionary<Guid, TaskEntry> ProcessedTasks { get; private set; }

        public void Add(IRevisionTask task)
        {
            CurrentTasks[task.UniqueId] = task;
            Raise(Added, new TaskEntry(task, "Queued", null));
            _queue.Add(task);
        }

        private void Work()
        {
            foreach (var task in _queue.GetConsumingEnumerable())
            {
                TaskEntry entry;
                EventHandler<TaskEntryEventArgs> handler;
                try
                {
                    task.Run();
                    task.Completed = DateTime.Now;
                    entry = new TaskEntry(task, "Completed", null);
                    handler = Completed;
                }
                catch (OperationCanceledException)
                {
                    entry = new TaskEntry(task, "Cancelled", null);
                    handler = Cancelled;
                }
                catch (Exception ex)
                {
                    CourierLogHelper.Error<TaskManager>("Task " + task.UniqueId + " failed", ex);
                    entry = new TaskEntry(task, "Error", ex);
                    handler = Error;
                }
                finally
                {
                    var disposable = task as IDisposable;
                    if (disposable != null)
                        disposable.Dispose();
                }
                ProcessedTasks[task.UniqueId] = entry;
                IRevisionTask removed;
                CurrentTasks.TryRemove(task.UniqueId, out removed);
                Raise(handler, entry);
            }
        }

        private void Raise(EventHandler<TaskEntryEventArgs> handler, TaskEntry entry)
        {
            try
            {
                if (handler != null)
                    handler(this, new TaskEntryEventArgs(entry));
            }
            catch (Exception ex)
            {
                CourierLogHelper.Error<TaskManager>("A task event handler failed", ex);
            }
        }

        /// <summary>
        /// What is known of a task when it was added or ended.
        /// </summary>
        public class TaskEntry
        {
            public TaskEntry(IRevisionTask task, string state, Exception exception)
            {
                UniqueId = task.UniqueId;
                State = state;
                Exception = exception;
                Message = exception != null ? exception.Message : task.CurrentActivity;
                Progress = task.CompletedRevisionItems;
                FriendlyName = task.TaskDescription;
                TaskType = task.GetType().ToString();
                TimeStamp = DateTime.Now;
            }

            public Guid UniqueId { get; private set; }
            public string State { get; private set; }
            public string Message { get; private set; }
            public int Progress { get; private set; }
            public string FriendlyName { get; private set; }
            public string TaskType { get; private set; }
            public Exception Exception { get; private set; }
            public DateTime TimeStamp { get; private set; }
        }
    }

    /// <summary>
    /// Runs queued tasks one after another on a background thread until it is shut down.
    /// </summary>
    public class BackgroundTaskRunner<T> : IDisposable where T : class, IBaseTask
    {
        private readonly BlockingCollection<T> _queue = new BlockingCollection<T>();
        private readonly Thread _thread;

        public BackgroundTaskRunner(bool dedicatedThread, bool persistent)
        {
            _thread = new Thread(Work) { IsBackground = true, Name = "Background task runner" };
            _thread.Start();
        }

        public void Add(T task)
        {
            if (!_queue.IsAddingCompleted)
                _queue.Add(task);
        }

        /// <summary>
        /// No task is taken after this; the ones queued still run.
        /// </summary>
        public void ShutDown()
        {
            _queue.CompleteAdding();
        }

        public void Stop(bool immediate)
        {
            ShutDown();
            if (!immediate)
                _thread.Join();
        }

        public void Dispose()
        {
            ShutDown();
        }

        private void Work()
        {
            foreach (var task in _queue.GetConsumingEnumerable())
            {
                try
                {
                    task.Run();
                }
                catch (Exception ex)
                {
                    CourierLogHelper.Error<BackgroundTaskRunner<T>>("Background task failed", ex);
                }
                finally
                {
                    var disposable = task as IDisposable;
                    if (disposable != null)
                        disposable.Dispose();
                }
            }
        }
    }
}
