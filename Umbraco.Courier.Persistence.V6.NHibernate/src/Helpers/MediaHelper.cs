/*
 * Reads and writes media items as CmsContent rows linked to umbraco nodes, using CmsNodeHelper,
 * UserHelper and DocumentHelper for the related rows. Create saves the node first, then the
 * content row, then an initial CmsContentVersion, and finally applies Update to set name, sort
 * order, parent and trashed state. GetFromFileName takes a media file path, reads a numeric folder
 * name from it, and resolves the owning media item through a property data row. The lookup methods
 * return null when a node, property or content row is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Umbraco.Courier.Core.Helpers;
using Umbraco.Courier.ItemProviders;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Helpers
{
    public class MediaHelper
    {
        /// <summary>
        /// For "/media/1234/photo.jpg" the folder part becomes "media/1234", and the last segment
        /// 1234 is used as a CmsPropertyData id. A path with no '/' makes Substring throw, and a
        /// non-numeric folder name returns null.
        /// </summary>
        public static CmsContent GetFromFileName(string filePath, ISession session)
        {

            var dir = filePath.Substring(0, filePath.LastIndexOf('/')).Trim('/');
            var parentDir = dir.Split('/').Last();
            int id = 0;
            if (int.TryParse(parentDir, out id))
            {
                var cProp = session.Query<CmsPropertyData>()
                    .Where(cmsProperty => cmsProperty.Id == id);

                var property = cProp.FirstOrDefault();

                if (property == null)
                {
                    return null;
                }

                // The media item is found through the unique id of the node that owns the property
                // row.
                return Get(property.UmbracoNode.UniqueId.Value, session);
            }
            return null;
        }

        /// <summary>
        /// Returns null when no node has uniqueId or when no content row points at that node.
        /// </summary>
        public static CmsContent Get(Guid uniqueId, ISession session)
        {
            var node = CmsNodeHelper.GetNode(uniqueId, session);
            if (node == null)
            {
                return null;
            }

            var media = session.CreateCriteria<CmsContent>()
                .Add(Restrictions.Eq("UmbracoNode.Id", node.Id))
                .List<CmsContent>().FirstOrDefault();

            return media;

        }

        /// <summary>
        /// Returns the newest version by VersionDate for the media whose node id is id, or null
        /// when none exists.
        /// </summary>
        public static CmsContentVersion GetMediaVersion(int id, ISession session)
        {
            var version = session.Query<CmsContentVersion>()
                .Where(x => x.CmsContent.UmbracoNode.Id == id)
                .OrderByDescending(x => x.VersionDate)
                .FirstOrDefault();

            if (version == null)
            {
                return null;
            }

            return version;
        }

        public static CmsContent Create(Umbraco.Courier.ItemProviders.Media media, ISession session)
        {

            var mn = CmsNodeHelper.Create(media.Name, media.UniqueId, NodeObjectTypes.Media, session);
            mn.CreateDate = media.CreateDate;
            mn = CmsNodeHelper.TryUpdateParentNode(mn, media.ParentUniqueId, session);

            // The node is saved before the content row refers to it, and because it is now
            // attached to the session, the User set below is still tracked.
            session.SaveOrUpdate(mn);
            
            var m = new CmsContent();
            m.UmbracoNode = mn;

            var user = UserHelper.GetUser(media.User, session);
            
            if (user != null)
            {
                mn.User = user;
            }

            var docType = DocumentHelper.GetContentType(media.MediaTypeAlias, session);

            // Only a content type whose node is a MediaType is used. If none of those returned
            // matches, CmsContentTypeId is left unset.
            foreach(var docT in docType)
            {
                if (docT.UmbracoNode.NodeObjectType.HasValue && docT.UmbracoNode.NodeObjectType.Value == NodeObjectTypes.MediaType)
                {
                    m.CmsContentTypeId = docT.UmbracoNode.Id;
                    break;
                }
            }
            

            try
            {
                
                session.Save(m);
                
                var mv = new CmsContentVersion();
                mv.CmsContent = m;
                // The first version takes its date from the media's creation date, passed through
                // Sql.ValidDateTime.
                mv.VersionDate = Sql.ValidDateTime(media.CreateDate);
                mv.VersionId = Guid.NewGuid();
                session.Save(mv);
                
                return Update(media, m, session);

            }
            catch (Exception)
            {
                throw;
            }



        }

        /// <summary>
        /// Mutates current in place, and its node, and returns it. The parent is resolved from
        /// media.ParentUniqueId before the checks below.
        /// </summary>
        public static CmsContent Update(Umbraco.Courier.ItemProviders.Media media, CmsContent current, ISession session)
        {
            
            current.UmbracoNode.Text = media.Name;
            current.UmbracoNode.SortOrder = media.SortOrder;
            current.UmbracoNode = CmsNodeHelper.TryUpdateParentNode(current.UmbracoNode, media.ParentUniqueId, session);

            // If a parent GUID was supplied but the resolved parent node still has id -1,
            // SortOrder is overwritten with 99 instead of the value copied above.
            if (current.UmbracoNode.ParentUmbracoNode.Id == -1 && media.ParentUniqueId != Guid.Empty )
            {
                current.UmbracoNode.SortOrder = 99;
            }
            // Trashed follows a substring test on the path: "-1,-21,1050" sets it true and
            // "-1,1050" sets it false.
            if (current.UmbracoNode.Path.Contains("-21"))
            {
                current.UmbracoNode.Trashed = true;
            }else
            {
                current.UmbracoNode.Trashed = false;
            }

            return current;
        }

    }
}
