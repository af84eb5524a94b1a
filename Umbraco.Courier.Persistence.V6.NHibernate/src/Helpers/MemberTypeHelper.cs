/*
 * Finds a member type by alias and writes a new unique id either to it or to one of its
 * properties. Each update is flushed at once, so the SQL is sent before the method returns.
 */
using System;
using System.Linq;
using NHibernate;
using Umbraco.Courier.ItemProviders;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Helpers
{
    /// <summary>
    /// Finds member types by alias and gives them, and their properties, other unique ids.
    /// </summary>
    public class MemberTypeHelper
    {
        public CmsContentType GetMemberTypeByAlias(string alias, ISession session)
        {
            return ContentTypeHelper.Get(alias, NodeObjectTypes.MemberType, session);
        }

        public void UpdateMemberTypeUniqueId(CmsContentType memberType, Guid uniqueId, ISession session)
        {
            // The unique id lives on the node, not on the cmsContentType row, so the node is the
            // entity updated; a null memberType throws here.
            memberType.UmbracoNode.UniqueId = uniqueId;
            session.Update(memberType.UmbracoNode);
            session.Flush();
        }

        public void UpdatePropertyTypeUniqueId(string memberTypeAlias, string propertyAlias, Guid uniqueId, ISession session)
        {
            // The alias match is an ordinal, case-sensitive ==, and FirstOrDefault takes the first
            // match; when no property has the alias, nothing is changed.
            var propertyType = ContentTypeHelper.GetPropertyTypes(GetMemberTypeByAlias(memberTypeAlias, session), session)
                .FirstOrDefault(x => x.Alias == propertyAlias);
            if (propertyType == null)
                return;
            propertyType.UniqueId = uniqueId;
            session.Update(propertyType);
            session.Flush();
        }
    }
}
