/*
 * Maps CmsPropertyType to cmsPropertyType. The data type, content type and group are plain id
 * columns, so loading a property type loads none of them.
 */
using FluentNHibernate.Mapping;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Mappings
{
    /// <summary>
    /// Mapping for CmsPropertyType on the table cmsPropertyType.
    /// </summary>
    public class CmsPropertyTypeMap : ClassMap<CmsPropertyType>
    {
        #region Constructors

        public CmsPropertyTypeMap()
        {
            Table("cmsPropertyType");
            Id(x => x.Id).Column("id").GeneratedBy.Identity();
            Map(x => x.DataTypeId).Column("dataTypeId");
            Map(x => x.ContentTypeId).Column("contentTypeId");
            // A null PropertyTypeGroupId is written as NULL.
            Map(x => x.PropertyTypeGroupId).Column("propertyTypeGroupId");
            Map(x => x.Alias).Column("Alias");
            Map(x => x.Name).Column("Name");
            Map(x => x.SortOrder).Column("sortOrder");
            Map(x => x.Mandatory).Column("mandatory");
            Map(x => x.Description).Column("Description");
            // The column is spelled UniqueID. Its value is what the persisters copy into each
            // ContentTypeProperty and what MemberTypeHelper rewrites.
            Map(x => x.UniqueId).Column("UniqueID");
        }

        #endregion
    }
}
