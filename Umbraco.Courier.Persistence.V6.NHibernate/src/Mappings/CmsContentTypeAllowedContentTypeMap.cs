using FluentNHibernate.Mapping;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Mappings
{
    /// <summary>
    /// Mapping for CmsContentTypeAllowedContentType; a row is a parent content type's node id and an allowed one's.
    /// </summary>
    public class CmsContentTypeAllowedContentTypeMap : ClassMap<CmsContentTypeAllowedContentType>
    {
        #region Constructors

        public CmsContentTypeAllowedContentTypeMap()
        {
            Table("cmsContentTypeAllowedContentType");
            CompositeId()
                .KeyProperty(x => x.Id, "Id")
                .KeyProperty(x => x.AllowedId, "AllowedId");
            Map(x => x.SortOrder).Column("SortOrder");
        }

        #endregion
    }
}
