/*
 * Maps CmsDataType to cmsDataType, storing ControlId in the propertyEditorAlias column.
 */
using FluentNHibernate.Mapping;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Mappings
{
    /// <summary>
    /// Mapping for CmsDataType on the table cmsDataType.
    /// </summary>
    public class CmsDataTypeMap : ClassMap<CmsDataType>
    {
        #region Constructors

        public CmsDataTypeMap()
        {
            Table("cmsDataType");
            Id(x => x.Id).Column("pk").GeneratedBy.Identity();
            // With the SaveUpdate cascade, saving or updating a data type also saves or updates
            // its node, so a new node need not be saved first.
            References(x => x.UmbracoNode).Column("nodeId").Cascade.SaveUpdate();
            Map(x => x.ControlId).Column("propertyEditorAlias");
            Map(x => x.DbType).Column("dbType");
        }

        #endregion
    }
}
