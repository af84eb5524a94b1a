// Stand-in for the deployment engine: queue manifests and the packaging of their items into a
// revision folder with its queue.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Umbraco.Courier.Core.Collections.Manifests;
using Umbraco.Courier.Core.Helpers;
using Umbraco.Courier.Core.ProviderModel;
using Umbraco.Courier.Core.Serialization;

namespace Umbraco.Courier.Core.Collections.Manifests
{
    public class Item
    {
        public string Id { get; set; }
        public Guid ProviderId { get; set; }
        public string Name { get; set; }
        public bool IncludeChildren { get; set; }
    }

    public class Provider
    {
        public Provider()
        {
            Items = new List<Item>();
        }

        public Guid Id { get; set; }
        public int DependecyLevel { get; set; }
        public bool IncludeAll { get; set; }
        public List<Item> Items { get; set; }
    }

    /// <summary>
    /// What a queue holds, kept as manifest.xml in the queue's revision folder.
    /// </summary>
    public class RevisionManifest
    {
        public RevisionManifest()
        {
            Providers = new List<Provider>();
        }

        public string RevisionName { get; set; }
        public Guid UniqueIdentifier { get; set; }
        public List<Provider> Providers { get; set; }

        public static RevisionManifest GetFromRevisionName(string revisionName)
        {
            var path = PathOf(revisionName);
            if (!System.IO.File.Exists(path))
                return null;
            using (var stream = System.IO.File.OpenRead(path))
                return Serializer.Deserialize<RevisionManifest>(stream);
        }

        public static RevisionManifest GetOrCreateFromRevisionName(string revisionName, Guid uniqueIdentifier)
        {
            return GetFromRevisionName(revisionName) ?? new RevisionManifest { RevisionName = revisionName, UniqueIdentifier = uniqueIdentifier };
        }

        public void Save()
        {
            Serializer.Write(this, PathOf(RevisionName));
        }

        private static string PathOf(string revisionName)
        {
            return Context.Current.MapPath(Settings.revisionsPath + "/" + revisionName + "/manifest.xml");
        }
    }
}

namespace Umbraco.Courier.Core.Tasks
{
    /// <summary>
    /// Packages the manifest's items (a provider's all, or the listed ones with their children
    /// where asked, each with its child dependencies) from the local repository into the revision
    /// folder, copies their resources beside them and writes queue.xml.
    /// </summary>
    public class PackagingTask : BaseRevisionTask
    {
        private readonly string _revisionFolder;

        public PackagingTask(ExecutionContext context, Repository local, Repository staging, Repository target, string revisionFolder, IPrincipal user)
            : base(context, local, target)
        {
            _revisionFolder = revisionFolder;
            RevisionAlias = revisionFolder;
            TaskDescription = "Packaging " + revisionFolder;
        }

        public bool DisableFormattedTaskDescription { get; set; }
        public RevisionManifest Manifest { get; set; }
        public bool CopyResourcesToTempFolder { get; set; }

        public override void Run()
        {
            var folder = Context.Current.MapPath(Settings.revisionsPath + "/" + _revisionFolder);
            var ids = new List<ItemIdentifier>();
            foreach (var provider in Manifest.Providers)
            {
                if (provider.IncludeAll)
                {
                    foreach (var root in Source.Provider.GetRootItems(provider.Id))
                    {
                        ids.Add(root.ItemId);
                        if (root.HasChildren)
                            ids.AddRange(Source.Provider.GetDescendants(root.ItemId).Select(d => d.ItemId));
                    }
                    continue;
                }
                foreach (var entry in provider.Items)
                {
                    var id = new ItemIdentifier(entry.Id, entry.ProviderId);
                    ids.Add(id);
                    if (entry.IncludeChildren)
                        ids.AddRange(Source.Provider.GetDescendants(id).Select(d => d.ItemId));
                }
            }
            TotalRevisionItems = ids.Count;

            var queue = new ItemIdentifierCollection();
            var pending = new Queue<ItemIdentifier>(ids);
            while (pending.Count > 0)
            {
                var id = pending.Dequeue();
                if (queue.Any(q => q.ItemId == id))
                    continue;
                CurrentActivity = "Packaging " + id.Id;
                var item = Source.Provider.Package(id);
                if (item == null)
                    continue;
                var provider = ItemProviderCollection.Instance.GetProvider(id.ProviderId, ExecutionContext);
                var path = Path.Combine(folder, provider.ExtractionDirectory, IO.SanitizeFileName(id.Id) + "." + Settings.fileExt);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                System.IO.File.WriteAllBytes(path, Serializer.Serialize(item, item.GetType()));
                foreach (var resource in item.Resources)
                {
                    var contents = Source.Provider.GetResourceContents(id, item.GetType(), resource, folder);
                    if (contents == null)
                        continue;
                    var resourcePath = Path.Combine(folder, "resources", resource.PackageFromPath.TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(resourcePath));
                    System.IO.File.WriteAllBytes(resourcePath, contents);
                }
                queue.Add(new QueuedItemIdentifier { ItemId = id, Name = item.Name });
                foreach (var dependency in item.Dependencies.Where(d => d.IsChild))
                    pending.Enqueue(dependency.ItemId);
                CompletedRevisionItems = Math.Min(queue.Count, TotalRevisionItems);
            }
            Serializer.Write(queue, Path.Combine(folder, "queue.xml"));
            CompletedRevisionItems = TotalRevisionItems;
            CurrentActivity = "Packaging completed";
        }
    }
}
