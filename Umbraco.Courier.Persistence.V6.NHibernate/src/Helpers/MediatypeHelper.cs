/*
 * Maps the Courier MediaType model onto CmsContentType entities and finds media types through an
 * ISession. Create saves a new umbraco node of object type MediaType and lets Update copy the
 * fields. The content type itself is returned unsaved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Courier.ItemProviders;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Helpers
{
    public class MediatypeHelper
    {
        public static CmsContentType Create(MediaType mediaType, ISession session)
        {
            var ct = new CmsContentType();
            // The node gets a freshly generated Guid, not an id taken from mediaType.
            var node = CmsNodeHelper.Create(mediaType.Name, Guid.NewGuid(), NodeObjectTypes.MediaType, session);
            session.Save(node);
            ct.UmbracoNode = node;
            return Update(mediaType, ct, session);
        }

        public static CmsContentType Update(MediaType mediaType, CmsContentType ct, ISession session)
        {
            // Thumbnail, Icon and Description pass through safe, so null model values are stored
            // as empty strings.
            ct.Alias = mediaType.Alias;
            ct.Thumbnail = safe(mediaType.Thumbnail);
            ct.Icon = safe(mediaType.Icon);
            ct.Description = safe(mediaType.Description);
            ct.AllowAtRoot = mediaType.AllowAtRoot;
            ct.IsContainer = mediaType.IsContainer;
            return ct;
        }

        /// <summary>
        /// Several content types can share an alias, so the first one whose node is a MediaType is
        /// returned, or null if none is. A node with no NodeObjectType makes Value throw.
        /// </summary>
        public static CmsContentType Get(string alias, ISession session)
        {
            var contentTypes = session.CreateCriteria<CmsContentType>()
                .Add(Restrictions.Eq("Alias", alias))
                .List<CmsContentType>();

            foreach (var ct in contentTypes)
            {
                if (ct.UmbracoNode.NodeObjectType.Value == NodeObjectTypes.MediaType)
                {
                    return ct;
                }
            }

            return null;

        }

        /// <summary>
        /// Looks up by node id. UniqueResult gives null when nothing matches and throws when
        /// several rows do.
        /// </summary>
        public static CmsContentType Get(int id, ISession session)
        {
            var contentType = session.CreateCriteria<CmsContentType>()
                .Add(Restrictions.Eq("UmbracoNode.Id", id))
                .UniqueResult<CmsContentType>();

            return contentType;

        }
        
        public static List<CmsContentType> GetAllMediaTypes(ISession session)
        {

            var mediaTypes = session.Query<CmsContentType>()
                                    .Where(x => x.UmbracoNode.NodeObjectType.Value == NodeObjectTypes.MediaType)
                                    .ToList();
            return mediaTypes;
        }
        /// <summary>
        /// Returns s unchanged unless it is null or empty, in which case it returns "".
        /// </summary>
        private static string safe(string s)
        {
            if ( !string.IsNullOrEmpty(s) )
            {
                return s;
            }

            return "";
        }
    }
}
