/*
 * Declares a Fluent NHibernate map for UmbracoUser2app with no table, id or column mappings.
 */
using FluentNHibernate.Mapping;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Mappings
{
    public class UmbracoUser2appMap : ClassMap<UmbracoUser2app>
    {
        #region Constructors
        #endregion
    }
}
