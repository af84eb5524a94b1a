using FluentNHibernate.Mapping;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Mappings
{
    /// <summary>
    /// Mapping for UmbracoUser2NodePermission; it declares no columns.
    /// </summary>
    public class UmbracoUser2NodePermissionMap : ClassMap<UmbracoUser2NodePermission>
    {
        #region Constructors
        #endregion
    }
}
