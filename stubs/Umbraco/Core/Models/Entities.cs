// Stand-in for the CMS host: the entities that its services save and delete and that its events
// carry, with the members that the project reads.
using System;
using System.Collections.Generic;
using Umbraco.Core.Models.EntityBase;

namespace Umbraco.Core.Models.EntityBase
{
    public interface IEntity
    {
        int Id { get; set; }
        Guid Key { get; set; }
    }

    public interface IUmbracoEntity : IEntity
    {
        string Name { get; set; }
    }

    /// <summary>
    /// These are plain auto-properties only, with no dirty tracking, HasIdentity, CreateDate or
    /// UpdateDate; Id stays 0 until it is set, and each new instance gets its own random Key.
    /// </summary>
    public abstract class Entity : IUmbracoEntity
    {
        protected Entity()
        {
            Key = Guid.NewGuid();
        }

        public int Id { get; set; }
        public Guid Key { get; set; }
        public string Name { get; set; }
    }
}

namespace Umbraco.Core.Models
{
    public class PropertyType
    {
        public PropertyType()
        {
            Key = Guid.NewGuid();
        }

        public Guid Key { get; set; }
        public string Alias { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Mandatory { get; set; }
        public int SortOrder { get; set; }
        public Guid DataTypeDefinitionKey { get; set; }
    }

    public interface IContentTypeBase : IUmbracoEntity
    {
        string Alias { get; set; }
    }

    public abstract class ContentTypeBase : Entity, IContentTypeBase
    {
        protected ContentTypeBase()
        {
            PropertyTypes = new List<PropertyType>();
        }

        public string Alias { get; set; }
        public string Icon { get; set; }
        public string Thumbnail { get; set; }
        public string Description { get; set; }
        public bool AllowAtRoot { get; set; }
        public bool IsContainer { get; set; }
        /// <summary>
        /// Property types are kept in one settable list on the type itself, with no property
        /// groups.
        /// </summary>
        public List<PropertyType> PropertyTypes { get; set; }
    }

    public interface IContentType : IContentTypeBase { }
    public interface IMediaType : IContentTypeBase { }
    public interface IMemberType : IContentTypeBase { }

    public class ContentType : ContentTypeBase, IContentType { }
    public class MediaType : ContentTypeBase, IMediaType { }
    public class MemberType : ContentTypeBase, IMemberType { }

    public abstract class EntityContainer : Entity
    {
        public int ParentId { get; set; }
    }

    public class ContentTypeContainer : EntityContainer { }
    public class MediaTypeContainer : EntityContainer { }
    public class DataTypeContainer : EntityContainer { }

    public interface IDataTypeDefinition : IUmbracoEntity
    {
        string PropertyEditorAlias { get; set; }
    }

    public class DataTypeDefinition : Entity, IDataTypeDefinition
    {
        public DataTypeDefinition()
        {
            Prevalues = new List<string>();
        }

        public string PropertyEditorAlias { get; set; }
        public string DatabaseType { get; set; }
        public List<string> Prevalues { get; set; }
    }

    public interface IDictionaryItem : IEntity
    {
        string ItemKey { get; set; }
    }

    public class DictionaryItem : Entity, IDictionaryItem
    {
        public string ItemKey { get; set; }
        public Guid? ParentId { get; set; }
    }

    public interface ILanguage : IEntity
    {
        string IsoCode { get; set; }
    }

    public class Language : Entity, ILanguage
    {
        public string IsoCode { get; set; }
        public string CultureName { get; set; }
    }

    public interface IFile : IUmbracoEntity
    {
        string VirtualPath { get; set; }
        string Content { get; set; }
    }

    public abstract class File : Entity, IFile
    {
        public string VirtualPath { get; set; }
        public string Content { get; set; }
    }

    public interface ITemplate : IFile
    {
        string Alias { get; set; }
    }

    public class Template : File, ITemplate
    {
        public string Alias { get; set; }
    }

    public interface IPartialView : IFile { }

    /// <summary>
    /// A partial view under Views/Partials or, for a macro's view, Views/MacroPartials.
    /// </summary>
    public class PartialView : File, IPartialView
    {
        public string BasePath { get; set; }
        public string FileName { get; set; }
    }

    public class Script : File { }

    public class Stylesheet : File { }

    public class StylesheetProperty : Entity
    {
        public string Alias { get; set; }
        public string Value { get; set; }
    }

    public interface IMacro : IUmbracoEntity
    {
        string Alias { get; set; }
    }

    public class Macro : Entity, IMacro
    {
        public string Alias { get; set; }
        public string ScriptPath { get; set; }
    }

    public interface IRelationType : IUmbracoEntity
    {
        string Alias { get; set; }
    }

    public class RelationType : Entity, IRelationType
    {
        public string Alias { get; set; }
        public bool IsBidirectional { get; set; }
        public Guid ParentObjectType { get; set; }
        public Guid ChildObjectType { get; set; }
    }

    public interface IMemberGroup : IUmbracoEntity { }

    public class MemberGroup : Entity, IMemberGroup { }

    public interface IContentBase : IUmbracoEntity
    {
        int ParentId { get; set; }
        int Level { get; set; }
        string Path { get; set; }
        int SortOrder { get; set; }
        bool Trashed { get; set; }
        DateTime CreateDate { get; set; }
    }

    public interface IContent : IContentBase
    {
        IEnumerable<IContent> Children();
    }

    public interface IMedia : IContentBase
    {
        IEnumerable<IMedia> Children();
    }
}
