/*
 * Maps a DocumentType item onto an NHibernate CmsContentType entity. Create builds a new node with
 * a fresh Guid, saves it, then passes it to Update, which copies the plain fields and, when a
 * master type is named and found, places the node under that master's node. Get finds a document
 * type by alias, and GetDocTypes reads the document types linked to a node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using Umbraco.Courier.ItemProviders;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Helpers
{
    public class DocumentTypeHelper
    {
        #region Public methods

        /// <summary>
        /// Creates a documenttype
        /// </summary>
        /// <param name="doctype">new docType</param>
        /// <returns>created CmsContentType</returns>
        public static CmsContentType Create(DocumentType doctype, ISession session)
        {
            var ct = new CmsContentType();
            // The Guid is generated here rather than taken from the item, so each Create call
            // makes a distinct node.
            var node = CmsNodeHelper.Create(doctype.Name, Guid.NewGuid(), NodeObjectTypes.DocumentType, session);
            // The node is saved before Update, which appends the node's Id to the path.
            session.Save(node);
            ct.UmbracoNode = node;
            return Update(doctype, ct, session);
        }

        /// <summary>
        /// Updates a documenttype
        /// </summary>
        /// <param name="docType">DocumentType object representation</param>
        /// <param name="ct">Existing document type</param>
        /// <returns>updated CmsContentType</returns>
        public static CmsContentType Update(DocumentType docType, CmsContentType ct, ISession session)
        {
            ct.Alias = docType.Alias;
            // Null or empty values become "", so these columns get an empty string instead of
            // null.
            ct.Thumbnail = safe(docType.Thumbnail);
            ct.Icon = safe(docType.Icon);
            ct.Description = safe(docType.Description);
            ct.AllowAtRoot = docType.AllowAtRoot;
            ct.IsContainer = docType.IsContainer;

            // The master can come from the single alias or the list; the list wins, and only its
            // first entry is used.
            if (!string.IsNullOrEmpty(docType.MasterDocumentType) || docType.MasterDocumentTypes.Any())
            {
                CmsContentType masterContentType = null;
                if (docType.MasterDocumentTypes.Any())
                {
                    masterContentType = ContentTypeHelper.Get(docType.MasterDocumentTypes[0], session);
                }
                else
                {
                    masterContentType = ContentTypeHelper.Get(docType.MasterDocumentType, session);
                }

                // If no master type is found, the path and parent keep their previous values.
                if (masterContentType != null)
                {
                    // Example: a master path "-1,1050" and node Id 1060 give "-1,1050,1060".
                    ct.UmbracoNode.Path = masterContentType.UmbracoNode.Path + "," + ct.UmbracoNode.Id;
                    ct.UmbracoNode.ParentUmbracoNode = masterContentType.UmbracoNode;
                }
            }
            
            return ct;
        }
        /// <summary>
        /// Gets a CmsContentType 
        /// </summary>
        /// <param name="Alias">Alias of the CmsContentTypeId</param>
        /// <returns>CmsContentType</returns>
        public static CmsContentType Get(string alias, ISession session)
        {
            // Only nodes of the document type object type match, so other content types sharing
            // the alias are skipped.
            return session.Query<CmsContentType>().Where(
                x => x.UmbracoNode.NodeObjectType.Value == NodeObjectTypes.DocumentType
                     && x.Alias == alias).FirstOrDefault();
        }
        /// <summary>
        /// Gets a list of allowed doctypes for a content item
        /// </summary>
        /// <param name="id">node umbracoNode id</param>
        /// <returns>list of CmsDocumentTypes</returns>
        public static List<CmsDocumentType> GetDocTypes(int id, ISession session)
        {
            var dts = new List<CmsDocumentType>();

            var node = session.Get<UmbracoNode>(id);
            // An unknown id leaves the empty list, so callers never get null.
            if (node != null)
            {
                dts = node.CmsDocumentTypes.ToList();
            }

            return dts;
        }

        private static string safe(string s)
        {
            return !string.IsNullOrEmpty(s) ? s : "";
        }
        #endregion
    }
}
