using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using Umbraco.Courier.Core.Helpers;
using Umbraco.Courier.ItemProviders;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Helpers
{
    /// <summary>
    /// Static helpers that read and write documents through the given NHibernate session; none of
    /// them flush or commit, so the caller owns the transaction.
    /// </summary>
    public class DocumentHelper
    {

        #region Public methods

        public static CmsDocument Get(Guid uniqueId, ISession session)
        {
            // Returns null when there is no newest version or its node is missing, so callers can
            // treat both cases as "not found".
            var template = GetNewestVersion(uniqueId, session);
            return template != null && template.UmbracoNode != null ? template : null;
        }

        public static bool HasBeenPublished(int documentId, ISession session)
        {
            // A document counts as published once any log row for it has the header "Publish",
            // even if it was later unpublished.
            IQueryable<UmbracoLog> published = from umbracoLog in session.Query<UmbracoLog>()
                                                        where umbracoLog.NodeId == documentId && umbracoLog.LogHeader == "Publish"
                                                        select umbracoLog;
            return published.Any();
        }

        /// <summary>
        /// Gets the content versions of all docs of a doc type
        /// </summary>
        /// <param name="docTypeId"></param>
        /// <returns></returns>
        public static List<CmsContentVersion> GetDocumentVersionsWithType(int docTypeId, ISession session)
        {
            IQueryable<CmsContentVersion> docIds = from cmsContent in session.Query<CmsContentVersion>()
                                                             where cmsContent.CmsContent.CmsContentTypeId == docTypeId
                                                            select cmsContent;
            return docIds.ToList();
        }

        /// <summary>
        /// Creates a new Cms document
        /// </summary>
        /// <param name="doc">Document item</param>
        /// <returns>Results indicating success/failure of creation</returns>
        public static CmsDocument Create(Document doc, ISession session)
        {
            var cmsDoc = new CmsDocument { Newest = true };
            var umbracoNode = CmsNodeHelper.Create((doc.Name), doc.UniqueId, ItemProviders.NodeObjectTypes.Document, session);
            CmsNodeHelper.TryUpdateParentNode(umbracoNode, doc.ParentUniqueId, session);
            var user = UserHelper.GetUser(doc.User, session);
            if (user != null)
            {
                umbracoNode.User = user;
            }

            cmsDoc.UmbracoNode = umbracoNode;

            cmsDoc.UpdateDate = doc.UpdateDate.ValidDateTime();
            cmsDoc.UmbracoNode.CreateDate = doc.CreateDate.ValidDateTime();
            
            cmsDoc.Text = (doc.Name);
            cmsDoc.Published = doc.Published;

            var content = new CmsContent { UmbracoNode = umbracoNode };
            var docTypes = GetContentType(doc.DocumentTypeAlias, session);
            // Aliases can be shared by other content types, so only a match whose node is a
            // document type is used. If none matches, CmsContentTypeId keeps its default.
            foreach (var dt in docTypes)
            {
                if (dt.UmbracoNode.NodeObjectType != null && (dt.UmbracoNode.NodeObjectType.HasValue && dt.UmbracoNode.NodeObjectType.Value == NodeObjectTypes.DocumentType))
                {
                    content.CmsContentTypeId = dt.UmbracoNode.Id;
                    break;
                }
            }

            // The content row is saved before the document and the version entry, which both point
            // to it. The document and the version entry share one new VersionId.
            session.Save(content);
            cmsDoc.VersionId = Guid.NewGuid();
            session.Save(cmsDoc);

            var cmsContentVersion = new CmsContentVersion
                                        {
                                            CmsContent = content,
                                            VersionDate = doc.PublishDate.ValidDateTime(),
                                            VersionId = cmsDoc.VersionId,
                                        };
            session.Save(cmsContentVersion);

            // Update runs even right after creation, so templates, release and expire dates, sort
            // order, trash state and the publish date are set in one place.
            return Update(doc, cmsDoc, session);
        }

        /// <summary>
        /// Updates an existing CmsDocument
        /// </summary>
        /// <param name="doc">Document representation</param>
        /// <param name="current">Existing document</param>
        /// <returns>Sync result</returns>
        public static CmsDocument Update(Document doc, CmsDocument current, ISession session)
        {
            // Throws if the node has no user; Create sets a user only when UserHelper finds one.
            current.DocumentUser = current.UmbracoNode.User.Id;
            //set dates if they are valid sql dates
            
            if (doc.ExpireDate > (DateTime)SqlDateTime.MinValue)
            {
                current.ExpireDate = doc.ExpireDate.ValidDateTime();
            }
            if (doc.ReleaseDate > (DateTime)SqlDateTime.MinValue)
            {
                current.ReleaseDate = doc.ReleaseDate.ValidDateTime();
            }

            current.UpdateDate = doc.UpdateDate.ValidDateTime();
            current.UmbracoNode.CreateDate = doc.CreateDate.ValidDateTime();

            current.UmbracoNode.Text = doc.Name;
            current.Text = doc.Name;
            current.Published = doc.Published;

            // Moves the date of the newest version entry to the document's publish date, but only
            // when the document is published.
            UpdatePublishDate(current.UmbracoNode.Id, doc, session);

            // Set the default template if specified
            var template = TemplateHelper.Get(doc.Template, session);
            if (template != null && template.UmbracoNode != null)
                current.TemplateId = template.UmbracoNode.Id;

            // Set the sortorder
            current.UmbracoNode.SortOrder = doc.SortOrder;

            // Set a parent if set
            CmsNodeHelper.TryUpdateParentNode(current.UmbracoNode, doc.ParentUniqueId, session);

            // Unpublish docs moved to the trash
            if (current.UmbracoNode.ParentUmbracoNode.Id == -20 && doc.ParentUniqueId != Guid.Empty && doc.Published)
            {
                current.Published = false;
                current.UmbracoNode.SortOrder = 99;
            }
            // A path containing "-20" is treated as trashed and any other path as not trashed, so
            // this flag is recomputed from the path on every update.
            if (current.UmbracoNode.Path.Contains("-20"))
            {
                //if were trashing, make sure that we set the correct column so we can reflect this true state later during package creation
                current.UmbracoNode.Trashed = true;
            }
            else
            {
                current.UmbracoNode.Trashed = false;
            }

            return current;
        }
        /// <summary>
        /// Get a contentType
        /// </summary>
        /// <param name="id">Content ID</param>
        /// <returns>Type object</returns>
        public static CmsContentType GetContentType(int id, ISession session)
        {
            // Null when the content row or its type is missing. With several matches, the first
            // row returned wins.
            var content =
                    session.CreateCriteria<CmsContent>()
                        .Add(Restrictions.Eq("UmbracoNode.Id", id))
                    .List<CmsContent>().FirstOrDefault();
            if (content == null)
                return null;


            var contentType =
                session.CreateCriteria<CmsContentType>()
                       .Add(Restrictions.Eq("UmbracoNode.Id", content.CmsContentTypeId))
                                   .List<CmsContentType>().FirstOrDefault();
            return contentType;
        }
        /// <summary>
        /// Get a contentTypeID
        /// </summary>
        /// <param name="id">doc ID</param>
        /// <returns>ContentType ID</returns>
        public static int GetContentTypeID(int id, ISession session)
        {
            var content =
                    session.CreateCriteria<CmsContent>()
                        .Add(Restrictions.Eq("UmbracoNode.Id", id))
                    .List<CmsContent>().FirstOrDefault();

            return content.CmsContentTypeId;
        }
        /// <summary>
        /// Determine if a document is published.
        /// </summary>
        /// <param name="id">Document id</param>
        /// <returns>True if published, false if not.</returns>
        public static bool IsDocumentPublished(int id, ISession session)
        {
            var result = session.CreateCriteria<CmsDocument>()
                                .Add(Restrictions.Eq("UmbracoNode.Id", id))
                                .Add(Restrictions.Eq("Published", true))
                                .List().Count;
            return (result > 0);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Get content types by alias
        /// </summary>
        /// <param name="alias">alias</param>
        /// <returns>Content types with that alias</returns>
        public static List<CmsContentType> GetContentType(string alias, ISession session)
        {
            var docTypes = session.CreateCriteria<CmsContentType>()
            .Add(Restrictions.Eq("Alias", alias))
            .List<CmsContentType>().ToList();

            return docTypes;
        }

        /// <summary>
        /// Gets the published version of a document
        /// </summary>
        /// <param name="id">Unique Id of the document</param>
        /// <returns>Document</returns>
        public static CmsDocument GetPublishedVersion(Guid id, ISession session)
        {

            // With several published rows, the one with the latest UpdateDate wins.
            // GetNewestVersion uses the same rule for the Newest flag.
            var versions = session.Query<CmsDocument>()
                                .Where(x => x.UmbracoNode.UniqueId == id && x.Published)
                                .OrderByDescending(x => x.UpdateDate);

            var version = versions.FirstOrDefault();
            if (version == null)
                return null;
            return version;
        }

        /// <summary>
        /// Gets the newest version of a document
        /// </summary>
        /// <param name="id">Unique Id of the document</param>
        /// <returns>Document</returns>
        public static CmsDocument GetNewestVersion(Guid id, ISession session)
        {

            var versions = session.Query<CmsDocument>()
                                .Where(x => x.UmbracoNode.UniqueId == id && x.Newest)
                                .OrderByDescending(x => x.UpdateDate);

            var version = versions.FirstOrDefault();
            if (version == null)
                return null;
            return version;
        }

        /// <summary>
        /// Gets the cmsContentversion (The tables that handles version history)
        /// </summary>
        /// <param name="id">id of the document</param>
        /// <returns>CmsContentversion</returns>
        public static CmsContentVersion GetLatestVersionEntry(int id, ISession session)
        {
            // Picks the entry with the latest VersionDate, which is the one UpdatePublishDate
            // rewrites.
            var versions = session.Query<CmsContentVersion>()
                                .Where(x => x.CmsContent.UmbracoNode.Id == id)
                                .OrderByDescending(x => x.VersionDate);

            var version = versions.FirstOrDefault();
            if (version == null)
                return null;
            return version;
        }

        public static CmsDocument GetDocumentVersion(Guid version, ISession session)
        {
            // UniqueResult throws if more than one row has this VersionId, and returns null if
            // none does.
            var latestVersion =
                session.CreateCriteria<CmsDocument>().Add(Restrictions.Eq("VersionId", version)).UniqueResult<CmsDocument>();

            return latestVersion;
        }

        public static void UpdatePublishDate(int currentNodeId, Document doc, ISession session)
        {
            if (doc.Published)
            {
                Logging._Debug("trying to find latest version on "+currentNodeId);
                var latest = GetLatestVersionEntry(currentNodeId, session);

                if (latest != null)
                {
                    Logging._Debug("updating publish date on " + currentNodeId);
                    latest.VersionDate = doc.PublishDate.ValidDateTime();
                    session.Update(latest);
                }
            }
        }

        /// <summary>
        /// Check if the newest doc was updated more than five seconds after the published one
        /// </summary>
        /// <param name="published">published document</param>
        /// <param name="newest">newest document</param>
        /// <returns>True if the newest document is more than five seconds newer.</returns>
        public static bool HasDraftContent(CmsDocument published, CmsDocument newest)
        {
            // True only when the gap is strictly more than 5 seconds. For example, 6 seconds
            // counts as a draft, while exactly 5 seconds does not. A negative gap never counts.
            TimeSpan difference = newest.UpdateDate.Subtract(published.UpdateDate);
            return difference.TotalSeconds > 5;
        }

        #endregion
    }
}
