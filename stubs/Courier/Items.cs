// Stand-in for the deployment engine: items, their identifiers and the engine's settings.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Xml.Serialization;
using Umbraco.Core.IO;
using Umbraco.Courier.Core.ProviderModel;

namespace Umbraco.Courier.Core
{
    /// <summary>
    /// An item's id within its provider; two identifiers are equal when both parts are.
    /// </summary>
    public class ItemIdentifier
    {
        public ItemIdentifier()
        {
        }

        public ItemIdentifier(string id, Guid providerId)
        {
            Id = id;
            ProviderId = providerId;
        }

        public string Id { get; set; }
        public Guid ProviderId { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as ItemIdentifier;
            return other != null && other.ProviderId == ProviderId && string.Equals(other.Id, Id, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return ProviderId.GetHashCode() ^ (Id ?? string.Empty).ToLowerInvariant().GetHashCode();
        }

        public static bool operator ==(ItemIdentifier a, ItemIdentifier b)
        {
            return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
        }

        public static bool operator !=(ItemIdentifier a, ItemIdentifier b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return ProviderId + "/" + Id;
        }
    }

    public class Dependency
    {
        public ItemIdentifier ItemId { get; set; }
        public string Name { get; set; }
        public bool IsChild { get; set; }
    }

    /// <summary>
    /// A file that goes with an item, as a site-relative path ("~/Views/Home.cshtml").
    /// </summary>
    public class Resource
    {
        public string Name { get; set; }
        public string PackageFromPath { get; set; }
        public string ExtractToPath { get; set; }

        [XmlIgnore]
        public byte[] ResourceContents { get; set; }
    }

    public class ResourceTransfer
    {
        public Resource Resource { get; set; }
        public bool OverWrite { get; set; }
        public ItemIdentifier ItemID { get; set; }
        public Type ItemType { get; private set; }

        public void SetItemType(Type itemType)
        {
            ItemType = itemType;
        }
    }

    /// <summary>
    /// What a .courier file holds: the item's data, its dependencies and resources.
    /// </summary>
    public class Item
    {
        public Item()
        {
            Dependencies = new List<Dependency>();
            Resources = new List<Resource>();
            TimeStamp = DateTime.Now;
        }

        public ItemIdentifier ItemId { get; set; }
        public string Name { get; set; }
        public List<Dependency> Dependencies { get; set; }
        public List<Resource> Resources { get; set; }
        public DateTime TimeStamp { get; set; }

        [XmlIgnore]
        public ItemProvider Provider
        {
            get { return ItemProviderCollection.Instance.GetProvider(ItemId.ProviderId, null); }
        }
    }

    public class SystemItem
    {
        public ItemIdentifier ItemId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; }
        public bool HasChildren { get; set; }
        public int SortOrder { get; set; }
    }

    public class QueuedItemIdentifier
    {
        public ItemIdentifier ItemId { get; set; }
        public string Name { get; set; }
        public bool Skipped { get; set; }
    }

    /// <summary>
    /// The items of a packaged queue, as written to its queue.xml.
    /// </summary>
    public class ItemIdentifierCollection : List<QueuedItemIdentifier>
    {
    }

    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }

    public static class ItemProviderIds
    {
        public static readonly Guid documentItemProviderGuid = new Guid("05ab593e-bcc3-5036-afab-2cd23321679a");
        public static readonly Guid propertyDataItemProviderGuid = new Guid("3466a61b-8d31-5e91-baf5-052691daec84");
        public static readonly Guid mediaItemProviderGuid = new Guid("41f5af8c-196e-58db-93d0-7ffe49f982b2");
        public static readonly Guid mediapropertyDataItemProviderGuid = new Guid("06406512-4a04-5b4e-b66a-b41a43e0a61d");
        public static readonly Guid FileItemProviderGuid = new Guid("4e9824f6-f9df-5d7b-8fbb-3fafd2684d86");
        public static readonly Guid tagRelationsProviderGuid = new Guid("2accb590-2807-598c-9c8c-396535b4250e");
        public static readonly Guid accessItemProviderGuid = new Guid("d3906e12-f451-5358-ae6f-c1c17ac7c120");
        public static readonly Guid redirectUrlItemProviderGuid = new Guid("837c4548-b558-5c0d-81ff-6db09f23a8dd");
        public static readonly Guid dataTypeContainerItemProviderGuid = new Guid("65b44bac-9f12-5418-ba80-ad2dab26b86a");
        public static readonly Guid dataTypeItemProviderGuid = new Guid("70dc8d09-90fb-546e-b7c0-7d83ee87ff12");
        public static readonly Guid dataTypePrevalueItemProviderGuid = new Guid("3dd2455b-2083-5f1f-a4eb-779a80a1dd3e");
        public static readonly Guid documentTypeContainerItemProviderGuid = new Guid("bcf53a8f-597b-5607-a4d0-0dd8caf94542");
        public static readonly Guid documentTypeItemProviderGuid = new Guid("d33753f5-3c40-5295-a171-ad4606c80444");
        public static readonly Guid mediaTypeContainerItemProviderGuid = new Guid("d4b420af-9e2a-54d5-83ba-c084222fa134");
        public static readonly Guid mediaTypeItemProviderGuid = new Guid("365af5fc-c3ce-5cb3-b8df-fd7ed27bb1b6");
        public static readonly Guid memberGroupItemProviderGuid = new Guid("b012902e-81b2-58eb-8f8a-05f47b1ac0ed");
        public static readonly Guid memberTypeItemProviderGuid = new Guid("ed20df1d-8c97-5e3f-8c44-504a640abd64");
        public static readonly Guid stylesheetItemProviderGuid = new Guid("6b1a29e2-0f03-5525-842d-d17725463088");
        public static readonly Guid stylesheetPropertyItemProviderGuid = new Guid("d74c397d-db4f-59ef-a877-a85e4d093627");
        public static readonly Guid templateItemProviderGuid = new Guid("6dccdb11-50db-596b-a9ff-224a6fb81288");
        public static readonly Guid dictionaryItemProviderGuid = new Guid("2f1cdc8f-4bae-5dff-b8d6-1e094512bbe7");
        public static readonly Guid languageItemProviderGuid = new Guid("f9ae50c4-4bc2-590b-940f-60de0cdaaa09");
        public static readonly Guid macroItemProviderGuid = new Guid("87d5b76c-59f6-5803-953f-a093bbb9197f");
        public static readonly Guid relationTypeItemProviderGuid = new Guid("bd142e12-3d36-5931-af24-4aa5d675fbb6");
        public static readonly Guid VersionItemProviderGuid = new Guid("4f9f9cd7-f36b-58b6-ab99-01a4c55bbaaa");
        public static readonly Guid DataIntegrityProviderGuid = new Guid("f7a96c31-8423-55d7-8ef8-62472cdeca47");
    }

    /// <summary>
    /// The engine's settings, from the site's appSettings where a key is given.
    /// </summary>
    public static class Settings
    {
        public const string fileExt = "courier";
        public const string revisionsPath = "~/App_Data/courier/revisions";

        public static int BatchSize
        {
            get { int size; return int.TryParse(ConfigurationManager.AppSettings["CourierBatchSize"], out size) ? size : 100; }
        }

        public static bool EnableExtractionTracking
        {
            get { return string.Equals(ConfigurationManager.AppSettings["CourierEnableExtractionTracking"], "true", StringComparison.OrdinalIgnoreCase); }
        }

        public static bool InstantCompareEnabled
        {
            get { return !string.Equals(ConfigurationManager.AppSettings["CourierInstantCompare"], "false", StringComparison.OrdinalIgnoreCase); }
        }

        public static string dbConn
        {
            get
            {
                var settings = ConfigurationManager.ConnectionStrings["umbracoDbDSN"];
                return settings == null ? null : settings.ConnectionString;
            }
        }

        /// <summary>
        /// Where the remote environments' folders are: the appSettings key or environment variable
        /// CourierRemotesFolder (a relative path is below the site), else App_Data/courier/remotes.
        /// </summary>
        public static string RemotesFolder
        {
            get
            {
                return IOHelper.MapPath(ConfigurationManager.AppSettings["CourierRemotesFolder"]
                                        ?? Environment.GetEnvironmentVariable("CourierRemotesFolder")
                                        ?? "~/App_Data/courier/remotes");
            }
        }
    }

    public class Context
    {
        private static readonly Context Instance = new Context();

        public static Context Current
        {
            get { return Instance; }
        }

        public string MapPath(string path)
        {
            return IOHelper.MapPath(path);
        }
    }

    public static class ObjectExtensions
    {
        /// <summary>
        /// The value itself, or what the function gives for a null value.
        /// </summary>
        public static object IfNull(this object value, Func<object, object> whenNull)
        {
            return value ?? whenNull(value);
        }
    }
}
