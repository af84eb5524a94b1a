// Stand-in for the deployment engine: the item classes, with the members that the project and
// its persistence provider read, and the ids of the providers and node object types.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Umbraco.Courier.Core;

namespace Umbraco.Courier.ItemProviders
{
    public static class ProviderIDCollection
    {
        public static readonly Guid documentItemProviderGuid = ItemProviderIds.documentItemProviderGuid;
        public static readonly Guid propertyDataItemProviderGuid = ItemProviderIds.propertyDataItemProviderGuid;
        public static readonly Guid mediaItemProviderGuid = ItemProviderIds.mediaItemProviderGuid;
        public static readonly Guid mediapropertyDataItemProviderGuid = ItemProviderIds.mediapropertyDataItemProviderGuid;
        public static readonly Guid tagRelationsProviderGuid = ItemProviderIds.tagRelationsProviderGuid;
        public static readonly Guid dataTypeItemProviderGuid = ItemProviderIds.dataTypeItemProviderGuid;
        public static readonly Guid dictionaryItemProviderGuid = ItemProviderIds.dictionaryItemProviderGuid;
    }

    /// <summary>
    /// The host's node object types (umbracoNode.nodeObjectType).
    /// </summary>
    public static class NodeObjectTypes
    {
        public static readonly Guid DataType = new Guid("30a2a501-1978-4ddb-a57b-f7efed43ba3c");
        public static readonly Guid Document = new Guid("c66ba18e-eaf3-4cff-8a22-41b16d66a972");
        public static readonly Guid DocumentType = new Guid("a2cb7800-f571-4787-9638-bc48539a0efb");
        public static readonly Guid Media = new Guid("b796f64c-1f99-4ffb-b886-4bf4bc011a9c");
        public static readonly Guid MediaType = new Guid("4ea4382b-2f5a-4c2b-9587-ae9b3cf3602e");
        public static readonly Guid MemberType = new Guid("9b5416fb-e72f-45a9-a07b-5a9a2709ce43");
    }

    public class ContentTypeProperty
    {
        public Guid UniqueId { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public string Description { get; set; }
        public Guid DataTypeDefinitionId { get; set; }
        public string TabCaption { get; set; }
        public int SortOrder { get; set; }
        public string Validation { get; set; }
        public bool Mandatory { get; set; }
    }

    public class ContentTypeTab
    {
        public string Caption { get; set; }
        public int SortOrder { get; set; }
    }

    public class ContentTypeBase : Item
    {
        public ContentTypeBase()
        {
            Properties = new List<ContentTypeProperty>();
            Tabs = new List<ContentTypeTab>();
        }

        public Guid UniqueId { get; set; }
        public string Alias { get; set; }
        public string Icon { get; set; }
        public string Thumbnail { get; set; }
        public string Description { get; set; }
        public bool AllowAtRoot { get; set; }
        public bool IsContainer { get; set; }
        public List<ContentTypeProperty> Properties { get; set; }
        public List<ContentTypeTab> Tabs { get; set; }
    }

    public class ContentTypeCompositionBase : ContentTypeBase
    {
        public ContentTypeCompositionBase()
        {
            AllowedChildContentTypes = new List<string>();
            MasterContentTypes = new List<string>();
        }

        public List<string> AllowedChildContentTypes { get; set; }
        public List<string> MasterContentTypes { get; set; }
    }

    public class DocumentType : ContentTypeCompositionBase
    {
        public DocumentType()
        {
            AllowedTemplates = new List<string>();
            MasterDocumentTypes = new List<string>();
        }

        public string DefaultTemplate { get; set; }
        public List<string> AllowedTemplates { get; set; }
        public string MasterDocumentType { get; set; }
        public List<string> MasterDocumentTypes { get; set; }
    }

    public class MediaType : ContentTypeCompositionBase
    {
    }

    public class MemberType : ContentTypeBase
    {
    }

    public class ContainerItem : Item
    {
        public Guid UniqueId { get; set; }
    }

    public class DocumentTypeContainer : ContainerItem { }
    public class MediaTypeContainer : ContainerItem { }
    public class DataTypeContainer : ContainerItem { }

    public class DataTypePrevalue
    {
        public string Alias { get; set; }
        public string Value { get; set; }
        public int SortOrder { get; set; }
    }

    public class DataType : Item
    {
        public DataType()
        {
            Prevalues = new List<DataTypePrevalue>();
        }

        public Guid UniqueID { get; set; }
        public string PropertyEditorAlias { get; set; }

        /// <summary>
        /// The editor's id is its property editor alias.
        /// </summary>
        [XmlIgnore]
        public string DataEditorId
        {
            get { return PropertyEditorAlias; }
            set { PropertyEditorAlias = value; }
        }

        public string DataBaseDataType { get; set; }
        public List<DataTypePrevalue> Prevalues { get; set; }
    }

    public class ContentItem : Item
    {
        public Guid UniqueId { get; set; }
        public Guid ParentUniqueId { get; set; }
        public int SortOrder { get; set; }
        public DateTime CreateDate { get; set; }
    }

    public class Document : ContentItem
    {
        public string DocumentTypeAlias { get; set; }
        public bool Published { get; set; }
    }

    public class Media : ContentItem
    {
        public string MediaTypeAlias { get; set; }
    }

    public class ContentProperty
    {
        public string Alias { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// The property values of a document or media item.
    /// </summary>
    public class ContentPropertyData : Item
    {
        public ContentPropertyData()
        {
            Data = new List<ContentProperty>();
        }

        public List<ContentProperty> Data { get; set; }
    }

    public class DictionaryItem : Item
    {
        public Guid UniqueId { get; set; }
        public string ItemKey { get; set; }
    }

    public class Language : Item
    {
        public string IsoCode { get; set; }
        public string CultureName { get; set; }
    }

    public class Template : Item
    {
        public string Alias { get; set; }
        public string VirtualPath { get; set; }
        public string Content { get; set; }
    }

    /// <summary>
    /// A script or partial view.
    /// </summary>
    public class File : Item
    {
        public string VirtualPath { get; set; }
        public string Content { get; set; }
    }

    public class Stylesheet : Item
    {
        public string VirtualPath { get; set; }
        public string Content { get; set; }
    }

    public class StylesheetProperty : Item
    {
        public string Alias { get; set; }
        public string Value { get; set; }
    }

    public class Macro : Item
    {
        public Guid UniqueId { get; set; }
        public string Alias { get; set; }
        public string ScriptPath { get; set; }
    }

    public class RelationType : Item
    {
        public Guid UniqueId { get; set; }
        public string Alias { get; set; }
        public bool IsBidirectional { get; set; }
        public Guid ParentObjectType { get; set; }
        public Guid ChildObjectType { get; set; }
    }

    public class MemberGroup : Item
    {
        public Guid UniqueId { get; set; }
    }
}
