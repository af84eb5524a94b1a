/*
 * Declares a Fluent NHibernate map for CmsMember2MemberGroup with no table, id or column mappings.
 */
using FluentNHibernate.Mapping;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Mappings
{
    public class CmsMember2MemberGroupMap : ClassMap<CmsMember2MemberGroup>
    {
        #region Constructors
        #endregion
    }
}
