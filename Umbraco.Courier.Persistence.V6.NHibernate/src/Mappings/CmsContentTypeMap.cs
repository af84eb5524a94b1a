/*
 * Maps CmsContentType to cmsContentType, whose pk is a database identity.
 */
using FluentNHibernate.Mapping;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Mappings
{
    /// <summary>
    /// Mapping for CmsContentType on the table cmsContentType.
    /// </summary>
    public class CmsContentTypeMap : ClassMap<CmsContentType>
    {
        #region Constructors

        public CmsContentTypeMap()
        {
            Table("cmsContentType");
            Id(x => x.Id).Column("pk").GeneratedBy.Identity();
            // No cascade here, so the UmbracoNode must already be saved before a content type that
            // references it is saved; CmsDataTypeMap cascades instead.
            References(x => x.UmbracoNode).Column("nodeId");
            Map(x => x.Alias).Column("alias");
            Map(x => x.Icon).Column("icon");
            Map(x => x.Thumbnail).Column("thumbnail");
            Map(x => x.Description).Column("description");
            Map(x => x.IsContainer).Column("isContainer");
            Map(x => x.AllowAtRoot).Column("allowAtRoot");
        }

        #endregion
    }
}
