using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Helpers
{
    public partial class ContentTypeHelper
    {
        /// <summary>
        /// The content type with the alias, of any node type; null when there is none.
        /// </summary>
        public static CmsContentType Get(string alias, ISession session)
        {
            return session.CreateCriteria<CmsContentType>()
                .Add(Restrictions.Eq("Alias", alias)).List<CmsContentType>().FirstOrDefault();
        }

        /// <summary>
        /// The content type with the alias whose node has the node object type.
        /// </summary>
        public static CmsContentType Get(string alias, Guid nodeObjectType, ISession session)
        {
            return session.CreateCriteria<CmsContentType>()
                .Add(Restrictions.Eq("Alias", alias)).List<CmsContentType>()
                .FirstOrDefault(x => x.UmbracoNode.NodeObjectType == nodeObjectType);
        }

        public static List<CmsPropertyType> GetPropertyTypes(CmsContentType ct, ISession session)
        {
            if (ct == null)
                return new List<CmsPropertyType>();
            return session.CreateCriteria<CmsPropertyType>()
                .Add(Restrictions.Eq("ContentTypeId", ct.UmbracoNode.Id))
                .AddOrder(Order.Asc("SortOrder")).List<CmsPropertyType>().ToList();
        }

        /// <summary>
        /// The content type's own property types, then those of the content types above it.
        /// </summary>
        public static List<CmsPropertyType> GetPropertyTypesRecursively(CmsContentType ct, ISession session)
        {
            var propertyTypes = GetPropertyTypes(ct, session);
            if (ct != null && ct.UmbracoNode.ParentUmbracoNode != null && ct.UmbracoNode.ParentUmbracoNode.Id > 0)
            {
                var parent = session.CreateCriteria<CmsContentType>()
                    .Add(Restrictions.Eq("UmbracoNode.Id", ct.UmbracoNode.ParentUmbracoNode.Id)).List<CmsContentType>().FirstOrDefault();
                propertyTypes.AddRange(GetPropertyTypesRecursively(parent, session));
            }
            return propertyTypes;
        }
    }
}
