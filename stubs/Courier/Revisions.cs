// Stand-in for the deployment engine: .courier files (items serialized as XML) and revisions,
// folders of them laid out by provider directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Umbraco.Courier.Core.ProviderModel;
using Umbraco.Courier.Core.Serialization;

namespace Umbraco.Courier.Core.Serialization
{
    /// <summary>
    /// Serializes deployment items to XML and reads them back; when reading a byte array, the item
    /// type is picked from the name of the root element. A Revision scans its folder, or that
    /// folder's Revision subfolder if one exists, for files with the configured extension in
    /// ordinal path order, keeping only files whose parent directory name maps to a provider. It
    /// exposes them keyed by path or, for one provider, by item id, and a later duplicate wins. A
    /// RevisionItem reads its file only when asked and fills in the id from the file name if the
    /// XML carries none.
    /// </summary>
    public static class Serializer
    {
        private static readonly Dictionary<string, Type> ItemTypes = typeof(Item).Assembly.GetTypes()
            .Where(t => typeof(Item).IsAssignableFrom(t)).ToDictionary(t => t.Name);

        public static byte[] Serialize(Item item, Type type)
        {
            using (var stream = new MemoryStream())
            {
                new XmlSerializer(type).Serialize(stream, item);
                return stream.ToArray();
            }
        }

        public static T Deserialize<T>(Stream stream)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        /// <summary>
        /// An item of the type that the file's root element names.
        /// </summary>
        public static Item Deserialize(byte[] data)
        {
            using (var stream = new MemoryStream(data))
            using (var reader = System.Xml.XmlReader.Create(stream))
            {
                reader.MoveToContent();
                var type = ItemTypes[reader.LocalName];
                return (Item)new XmlSerializer(type).Deserialize(reader);
            }
        }

        public static void Write<T>(T value, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = System.IO.File.Create(path))
                new XmlSerializer(typeof(T)).Serialize(stream, value);
        }
    }
}

namespace Umbraco.Courier.Core
{
    /// <summary>
    /// One .courier file of a revision: its provider is named by the folder it is in, its id by
    /// its file name.
    /// </summary>
    public class RevisionItem
    {
        public RevisionItem(string fullPath, string filePath, ItemProvider provider)
        {
            FullPath = fullPath;
            FilePath = filePath;
            ItemId = new ItemIdentifier(Path.GetFileNameWithoutExtension(fullPath), provider.Id);
        }

        public string FullPath { get; private set; }

        /// <summary>
        /// The path below the revision's item folder, e.g. documents/&lt;id&gt;.courier.
        /// </summary>
        public string FilePath { get; private set; }

        public ItemIdentifier ItemId { get; private set; }

        public bool InternalFile
        {
            get { return false; }
        }

        public Item Deserialize(ExecutionContext context)
        {
            var item = Serializer.Deserialize(System.IO.File.ReadAllBytes(FullPath));
            if (item.ItemId == null)
                item.ItemId = ItemId;
            return item;
        }
    }

    /// <summary>
    /// A folder of .courier files in provider directories, either directly or under its Revision
    /// folder (a site's data folder), plus any folders added to it.
    /// </summary>
    public class Revision : IDisposable
    {
        private readonly List<RevisionItem> _items = new List<RevisionItem>();

        public Revision(string folder)
        {
            Folder = folder;
            var revisionFolder = Path.Combine(folder, "Revision");
            ItemFolder = Directory.Exists(revisionFolder) ? revisionFolder : folder;
            AddFolder(ItemFolder, "*." + Settings.fileExt, SearchOption.AllDirectories);
        }

        public string Folder { get; private set; }

        public string ItemFolder { get; private set; }

        public Dictionary<string, RevisionItem> RevisionCollection
        {
            get { return _items.GroupBy(i => i.FullPath).ToDictionary(g => g.Key, g => g.Last()); }
        }

        public Dictionary<ItemIdentifier, RevisionItem> GetAllRevisionItems(Guid providerId)
        {
            return _items.Where(i => i.ItemId.ProviderId == providerId).GroupBy(i => i.ItemId).ToDictionary(g => g.Key, g => g.Last());
        }

        public IEnumerable<RevisionItem> Items
        {
            get { return _items; }
        }

        public void AddFolderToManifest(ExecutionContext context, string folder, string pattern, SearchOption option)
        {
            AddFolder(folder, pattern, option);
        }

        private void AddFolder(string folder, string pattern, SearchOption option)
        {
            if (!Directory.Exists(folder))
                return;
            foreach (var file in Directory.GetFiles(folder, pattern, option).OrderBy(f => f, StringComparer.Ordinal))
            {
                var provider = ItemProviderCollection.Instance.GetProviderByDirectory(Path.GetFileName(Path.GetDirectoryName(file)));
                if (provider != null)
                    _items.Add(new RevisionItem(file, file.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar), provider));
            }
        }

        public void Dispose()
        {
        }
    }
}

namespace Umbraco.Courier.Core.Storage
{
    public class RevisionStorage : IDisposable
    {
        public RevisionStorage(ExecutionContext context)
        {
        }

        /// <summary>
        /// Removes a revision folder under the revisions path.
        /// </summary>
        public void Delete(string revisionName)
        {
            Helpers.IO.DeleteDirectory(Context.Current.MapPath(Settings.revisionsPath + "/" + revisionName));
        }

        public void Dispose()
        {
        }
    }
}

namespace Umbraco.Courier.Core.Exceptions
{
    public class VersionMismatchException : Exception
    {
        public VersionMismatchException(string message) : base(message) { }
    }

    public class GlobalExecutionContextException : Exception
    {
        public GlobalExecutionContextException(string message) : base(message) { }
    }

    public class NHibernateGlobalSessionException : Exception
    {
        public NHibernateGlobalSessionException(string message) : base(message) { }
    }
}

namespace Umbraco.Courier.Core.Enums
{
    public enum OverwriteMode
    {
        Always,
        ForceOverwrite
    }
}

namespace Umbraco.Courier.Core.Collections
{
    /// <summary>
    /// The providers whose items an extraction leaves out.
    /// </summary>
    public class ItemIdentifierFilterCollection
    {
        private readonly HashSet<Guid> _providers = new HashSet<Guid>();

        public void AddFilter(Guid providerId)
        {
            _providers.Add(providerId);
        }

        public bool Excludes(ItemIdentifier itemId)
        {
            return _providers.Contains(itemId.ProviderId);
        }
    }
}
