/*
 * Maps CmsDataTypePreValue to cmsDataTypePreValues with an identity id.
 */
using FluentNHibernate.Mapping;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Mappings
{
    /// <summary>
    /// Mapping for CmsDataTypePreValue on the table cmsDataTypePreValues.
    /// </summary>
    public class CmsDataTypePreValueMap : ClassMap<CmsDataTypePreValue>
    {
        #region Constructors

        public CmsDataTypePreValueMap()
        {
            Table("cmsDataTypePreValues");
            Id(x => x.Id).Column("id").GeneratedBy.Identity();
            // Mapped as a plain int column, so NHibernate neither checks nor loads the data type
            // it names.
            Map(x => x.DatatypeNodeId).Column("datatypeNodeId");
            Map(x => x.Value).Column("value");
            Map(x => x.Sortorder).Column("sortorder");
            Map(x => x.Alias).Column("alias");
        }

        #endregion
    }
}
