/*
 * Queries content type structure through an NHibernate session: a type's property groups, a group
 * by caption, the types allowed beneath it, and property types by alias. Every query keys on the
 * content type's UmbracoNode.Id. The alias-based methods first resolve the content type with Get.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using System.Linq;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;


namespace Umbraco.Courier.Persistence.V6.NHibernate.Helpers
{
    public partial class ContentTypeHelper
    {
        public static List<CmsPropertyTypeGroup> GetPropertyTypeGroups(CmsContentType ct, ISession session)
        {
            var groups = session.CreateCriteria<CmsPropertyTypeGroup>()
                .Add(Restrictions.Eq("ContenttypeNodeId", ct.UmbracoNode.Id)).List<CmsPropertyTypeGroup>().ToList();
            return groups;
        }

        public static CmsPropertyTypeGroup GetPropertyGroupWithCaption(string caption, CmsContentType ct,
            ISession session)
        {
            // A group must match both the content type's node id and the caption text. The first
            // match is returned, or null if there is none.
            var group = session.CreateCriteria<CmsPropertyTypeGroup>()
                .Add(Restrictions.Eq("ContenttypeNodeId", ct.UmbracoNode.Id))
                .Add(Restrictions.Eq("Text", caption)).List<CmsPropertyTypeGroup>().ToList().FirstOrDefault();

            return group;
        }

        public static CmsPropertyTypeGroup GetPropertyGroupWithCaption(string caption, string alias,
            Guid nodeTypeAlias, ISession session)
        {
            // If Get returns null here, reading ct.UmbracoNode throws a NullReferenceException.
            var ct = Get(alias, nodeTypeAlias, session);
            var group = session.CreateCriteria<CmsPropertyTypeGroup>()
                .Add(Restrictions.Eq("ContenttypeNodeId", ct.UmbracoNode.Id))
                .Add(Restrictions.Eq("Text", caption)).List<CmsPropertyTypeGroup>().ToList().FirstOrDefault();

            return group;
        }

        /// <summary>
        /// Rows whose Id equals this content type's node id list the types allowed beneath it. No
        /// order is applied, so SortOrder is not used.
        /// </summary>
        public static List<CmsContentTypeAllowedContentType> AllowedContentTypes(CmsContentType ct, ISession session)
        { var ret = session.CreateCriteria<CmsContentTypeAllowedContentType>()
                .Add(Restrictions.Eq("Id", ct.UmbracoNode.Id)).List<CmsContentTypeAllowedContentType>().ToList();
            return ret;
        }

        public static List<CmsPropertyType> GetPropertyTypes(string ct, ISession session)
        {
            return GetPropertyTypes(Get(ct, session), session);
        }

        //should be in typehelper
        public static List<CmsPropertyType> GetPropertyTypesRecursively(string ct, Guid nodeObjectType,
            ISession session)
        {
            var node = Get(ct, nodeObjectType, session);
            return GetPropertyTypesRecursively(node, session);
        }
    }
}
