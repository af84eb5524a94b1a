using FluentNHibernate.Mapping;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Mappings
{
    /// <summary>
    /// Mapping for CmsPropertyTypeGroup on the table cmsPropertyTypeGroup.
    /// </summary>
    public class CmsPropertyTypeGroupMap : ClassMap<CmsPropertyTypeGroup>
    {
        #region Constructors

        /// <summary>
        /// Maps CmsPropertyTypeGroup to cmsPropertyTypeGroup, with ContenttypeNodeId as a plain
        /// column.
        /// </summary>
        public CmsPropertyTypeGroupMap()
        {
            Table("cmsPropertyTypeGroup");
            // Identity: the database fills id on insert, so a new group's Id stays 0 until the
            // session saves it.
            Id(x => x.Id).Column("id").GeneratedBy.Identity();
            Map(x => x.ContenttypeNodeId).Column("contenttypeNodeId");
            Map(x => x.Text).Column("text");
            Map(x => x.Sortorder).Column("sortorder");
        }

        #endregion
    }
}
