// Stand-in for the deployment engine: extraction of a revision into a destination repository,
// the events it raises and the events it queues by alias.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Umbraco.Courier.Core.Collections;
using Umbraco.Courier.Core.Enums;
using Umbraco.Courier.Core.Helpers;
using Umbraco.Courier.Core.Logging;
using Umbraco.Courier.Core.ProviderModel;
using Umbraco.Courier.Core.Tasks;
using Umbraco.Courier.ItemProviders;

namespace Umbraco.Courier.Core.Extraction
{
    public class ItemEventArgs : EventArgs
    {
        public ItemEventArgs(Item item)
        {
            Item = item;
        }

        public Item Item { get; private set; }
    }

    public class EventManagerEventArgs : EventArgs
    {
        public string EventAlias { get; set; }
        public bool Cancel { get; set; }
    }

    public class EventManagerQueueEventArgs : EventArgs
    {
        public string QueueAlias { get; set; }
        public int QueueLength { get; set; }
    }

    public enum EventManagerSystemQueues
    {
        PostProcess,
        DeploymentComplete
    }

    public static class ExtractionManagerEvents
    {
        public static event EventHandler<ItemEventArgs> ExtractedItem;
        public static event EventHandler<ItemEventArgs> ExtractedItemResources;
        public static event EventHandler<ItemEventArgs> PostProcessedItem;

        internal static void Raise(string name, object sender, ItemEventArgs args)
        {
            var handler = name == "ExtractedItem" ? ExtractedItem : name == "ExtractedItemResources" ? ExtractedItemResources : PostProcessedItem;
            if (handler != null)
                handler(sender, args);
        }
    }

    public class EventManager
    {
        public event EventHandler<EventManagerQueueEventArgs> EventQueueExecuting;
        public event EventHandler<EventManagerEventArgs> EventExecuting;

        internal void OnQueueExecuting(object sender, EventManagerQueueEventArgs args)
        {
            if (EventQueueExecuting != null)
                EventQueueExecuting(sender, args);
        }

        internal bool OnExecuting(object sender, string alias)
        {
            var args = new EventManagerEventArgs { EventAlias = alias };
            if (EventExecuting != null)
                EventExecuting(sender, args);
            return !args.Cancel;
        }
    }

    /// <summary>
    /// The events queued during an extraction, run by alias through the ItemEventProvider whose
    /// Alias matches once the items are written.
    /// </summary>
    public class ExtractionContext
    {
        private readonly List<Tuple<string, ItemIdentifier, SerializableDictionary<string, string>, EventManagerSystemQueues>> _queue =
            new List<Tuple<string, ItemIdentifier, SerializableDictionary<string, string>, EventManagerSystemQueues>>();

        public ExtractionContext()
        {
            Events = new EventManager();
        }

        public EventManager Events { get; private set; }

        public void QueueEvent(string alias, ItemIdentifier itemId, SerializableDictionary<string, string> parameters, EventManagerSystemQueues queue)
        {
            _queue.Add(Tuple.Create(alias, itemId, parameters, queue));
        }

        internal void ExecuteQueue(object sender, EventManagerSystemQueues queue)
        {
            var events = _queue.Where(e => e.Item4 == queue).ToList();
            Events.OnQueueExecuting(sender, new EventManagerQueueEventArgs { QueueAlias = queue.ToString(), QueueLength = events.Count });
            var handlers = TypeFinder.FindClassesOfType<ItemEventProvider>(true, false)
                .Select(t => (ItemEventProvider)Activator.CreateInstance(t)).ToList();
            foreach (var queued in events)
            {
                if (!Events.OnExecuting(sender, queued.Item1))
                    continue;
                var handler = handlers.FirstOrDefault(h => h.Alias == queued.Item1);
                if (handler == null)
                {
                    CourierLogHelper.Debug<ExtractionContext>("No event provider for " + queued.Item1 + ", skipped");
                    continue;
                }
                handler.Execute(queued.Item2, queued.Item3 ?? new SerializableDictionary<string, string>());
            }
        }
    }

    /// <summary>
    /// The items of an extraction: the revision's, less the filtered providers and ignored items.
    /// </summary>
    public class ExtractionGraph
    {
        private readonly RevisionExtraction _extraction;

        public ExtractionGraph(RevisionExtraction extraction)
        {
            _extraction = extraction;
        }

        public List<RevisionItem> Items
        {
            get
            {
                return _extraction.Revision.Items
                    .Where(i => _extraction.Filter == null || !_extraction.Filter.Excludes(i.ItemId))
                    .Where(i => _extraction.IgnoredItems == null || !_extraction.IgnoredItems.Contains(i.ItemId))
                    .GroupBy(i => i.ItemId).Select(g => g.Last())
                    .ToList();
            }
        }

        public int CountUnique()
        {
            return Items.Count;
        }
    }

    /// <summary>
    /// Writes the items of a revision of the source into the destination, provider by provider
    /// in the providers' order and parents before children; then copies their resources and
    /// runs the queued events.
    /// </summary>
    public class RevisionExtraction : IDisposable
    {
        private readonly ExecutionContext _context;
        private readonly Repository _source;
        private readonly Repository _destination;

        public RevisionExtraction(ExecutionContext context, Repository source, Repository destination, string revisionAlias)
        {
            _context = context;
            _source = source;
            _destination = destination;
            Revision = source.Provider.GetRevision(revisionAlias);
            Context = new ExtractionContext();
        }

        public event EventHandler<ItemEventArgs> ExtractedItem;
        public event EventHandler<ItemEventArgs> ExtractedItemResources;
        public event EventHandler<ItemEventArgs> PostProcessedItem;

        public Revision Revision { get; private set; }
        public ExtractionContext Context { get; private set; }
        public ExtractionGraph ExtractionGraph { get; private set; }
        public List<ItemIdentifier> IgnoredItems { get; set; }
        public List<string> IgnoredResources { get; set; }
        public ItemIdentifierFilterCollection Filter { get; set; }
        public OverwriteMode DependencyOverwritemode { get; set; }
        public OverwriteMode ItemOverwritemode { get; set; }
        public OverwriteMode ResourceOverwritemode { get; set; }

        /// <summary>
        /// Called after each item is written, with the number written so far.
        /// </summary>
        public Action<int> Progress { get; set; }

        public void PopulateGraph()
        {
            ExtractionGraph = new ExtractionGraph(this);
        }

        public void Extract()
        {
            if (ExtractionGraph == null)
                PopulateGraph();
            var order = ItemProviderCollection.Instance.GetProvidersByIndex().Select(p => p.Id).ToList();
            var items = ExtractionGraph.Items.Select(i => i.Deserialize(_context))
                .OrderBy(i => order.IndexOf(i.ItemId.ProviderId)).ToList();

            var persistence = _context.DatabasePersistence;
            if (persistence != null)
            {
                persistence.OpenSession(_context.UniqueId);
                persistence.BeginTransaction(_context.UniqueId);
            }
            try
            {
                var written = new HashSet<ItemIdentifier>();
                foreach (var item in items)
                    Write(item, items, written);
                if (persistence != null)
                    persistence.CommitTransaction(_context.UniqueId);
            }
            finally
            {
                if (persistence != null)
                    persistence.CloseSession(_context.UniqueId);
            }

            foreach (var item in items.Where(i => i.Resources.Any()))
            {
                CopyResources(item);
                Raise("ExtractedItemResources", ExtractedItemResources, item);
            }
            foreach (var item in items.OfType<Document>())
                Raise("PostProcessedItem", PostProcessedItem, item);

            Context.ExecuteQueue(this, EventManagerSystemQueues.PostProcess);
            Context.ExecuteQueue(this, EventManagerSystemQueues.DeploymentComplete);
        }

        private void Write(Item item, List<Item> items, HashSet<ItemIdentifier> written)
        {
            if (!written.Add(item.ItemId))
                return;
            var content = item as ContentItem;
            if (content != null && content.ParentUniqueId != Guid.Empty)
            {
                var parent = items.FirstOrDefault(i => i.ItemId.ProviderId == item.ItemId.ProviderId && string.Equals(i.ItemId.Id, content.ParentUniqueId.ToString(), StringComparison.OrdinalIgnoreCase));
                if (parent != null)
                    Write(parent, items, written);
            }
            _destination.Provider.Extract(item);
            Raise("ExtractedItem", ExtractedItem, item);
            if (Progress != null)
                Progress(written.Count);
        }

        /// <summary>
        /// A resource comes from the revision's resources folder where it was packaged with the
        /// items, else from the source repository.
        /// </summary>
        private void CopyResources(Item item)
        {
            foreach (var resource in item.Resources)
            {
                if (IgnoredResources != null && IgnoredResources.Contains(resource.ExtractToPath))
                    continue;
                var packaged = Path.Combine(Revision.Folder, "resources", resource.PackageFromPath.TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar));
                resource.ResourceContents = System.IO.File.Exists(packaged)
                    ? System.IO.File.ReadAllBytes(packaged)
                    : _source.Provider.GetResourceContents(item.ItemId, item.GetType(), resource, Revision.Folder);
                if (resource.ResourceContents == null)
                    continue;
                var transfer = new ResourceTransfer { Resource = resource, OverWrite = true, ItemID = item.ItemId };
                transfer.SetItemType(item.GetType());
                _destination.Provider.TransferResource(transfer);
                resource.ResourceContents = null;
            }
        }

        private void Raise(string name, EventHandler<ItemEventArgs> handler, Item item)
        {
            var args = new ItemEventArgs(item);
            if (handler != null)
                handler(this, args);
            ExtractionManagerEvents.Raise(name, this, args);
        }

        public void Dispose()
        {
            Revision.Dispose();
        }
    }
}

namespace Umbraco.Courier.Core.Tasks
{
    using Umbraco.Courier.Core.Extraction;

    /// <summary>
    /// Extracts a revision of the source into the destination. With DeleteWhenDone a temporary
    /// revision under the revisions path is removed afterwards; a folder elsewhere stays.
    /// </summary>
    public class ExtractionTask : BaseRevisionTask
    {
        public ExtractionTask(ExecutionContext context, Repository source, Repository destination, string revisionAlias, IPrincipal user)
            : base(context, source, destination)
        {
            RevisionAlias = revisionAlias;
            TaskDescription = "Extracting " + revisionAlias;
        }

        public bool DisableFormattedTaskDescription { get; set; }
        public bool DeleteWhenDone { get; set; }
        public bool CopyResourcesFromTempFolder { get; set; }
        public OverwriteMode OverwriteExistingitems { get; set; }
        public OverwriteMode OverwriteExistingDependencies { get; set; }
        public ItemIdentifierFilterCollection Filter { get; set; }

        public override void Run()
        {
            string folder;
            using (var extraction = new RevisionExtraction(ExecutionContext, Source, Destination, RevisionAlias))
            {
                folder = extraction.Revision.Folder;
                extraction.Filter = Filter;
                extraction.ItemOverwritemode = OverwriteExistingitems;
                extraction.DependencyOverwritemode = OverwriteExistingDependencies;
                extraction.PopulateGraph();
                TotalRevisionItems = extraction.ExtractionGraph.CountUnique();
                extraction.Progress = done => CompletedRevisionItems = done;
                extraction.ExtractedItem += (s, e) => CurrentActivity = "Extracting " + e.Item.Name;
                extraction.Extract();
            }
            CompletedRevisionItems = TotalRevisionItems;
            CurrentActivity = "Extraction completed";

            var revisions = Path.GetFullPath(Context.Current.MapPath(Settings.revisionsPath));
            if (DeleteWhenDone && Path.GetFullPath(folder).StartsWith(revisions + Path.DirectorySeparatorChar))
                IO.DeleteDirectory(folder);
        }
    }
}
