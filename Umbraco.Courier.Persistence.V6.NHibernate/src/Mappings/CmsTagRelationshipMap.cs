/*
 * Declares a Fluent NHibernate map for CmsTagRelationship with no table, id or column mappings.
 */
using FluentNHibernate.Mapping;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Mappings
{
    public class CmsTagRelationshipMap : ClassMap<CmsTagRelationship>
    {
        #region Constructors
        #endregion
    }
}
