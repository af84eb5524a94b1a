/*
 * Declares a Fluent NHibernate map for UmbracoUser2NodeNotify with no table, id or column mappings
 * declared.
 */
using FluentNHibernate.Mapping;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Mappings
{
    public class UmbracoUser2NodeNotifyMap : ClassMap<UmbracoUser2NodeNotify>
    {
        #region Constructors
        #endregion
    }
}
