/*
 * Realigns four content types in the database with same-alias types in a revision that carry a
 * different unique id: a member type, and the File, Folder and Image media types. Run opens a
 * database session and transaction, makes the four checks through
 * CheckAndUpdateDefaultContentType, commits, and closes the session in finally even when a check
 * throws. A check changes a stored type's id only in one case: the revision has a type with the
 * expected alias under another id, and the database still holds a type under the fixed id.
 */
using System;
using System.Linq;
using Umbraco.Core;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Tasks;
using Umbraco.Courier.ItemProviders;
using Umbraco.Courier.Persistence.V6.NHibernate;
using Umbraco.Courier.Persistence.V6.NHibernate.Persisters;
using Repository = Umbraco.Courier.Core.Repository;

namespace Torrinex.CacheHandler.Tasks
{
    public class CleanDefaultUmbracoDataOnRestoreTask : BaseRevisionTask
    {

        public CleanDefaultUmbracoDataOnRestoreTask(ExecutionContext executionContext, Repository source, Repository destination, string revisionAlias)
            : base(executionContext, source, destination)
        {
            RevisionAlias = revisionAlias;
            TaskDescription = "Cleanup default Umbraco data";
        }



        public override void Run()
        {
            using (var revision = Source.Provider.GetRevision(RevisionAlias))
            {
                try
                {
                    //Handle Members
                    ExecutionContext.DatabasePersistence.OpenSession("test");
                    ExecutionContext.DatabasePersistence.BeginTransaction("test");

                    // Each call passes a fixed id, the alias expected for that id, and the
                    // provider whose revision items are searched.
                    CheckAndUpdateDefaultContentType<MemberType>(revision,
                        new Guid("d59be02f-1df9-4228-aa1e-01917d806cda"), "Member", ItemProviderIds.memberTypeItemProviderGuid);
                    CheckAndUpdateDefaultContentType<MediaType>(revision, new Guid("4c52d8ab-54e6-40cd-999c-7a5f24903e4d"),
                        "File", ItemProviderIds.mediaTypeItemProviderGuid);
                    CheckAndUpdateDefaultContentType<MediaType>(revision, new Guid("f38bd2d7-65d0-48e6-95dc-87ce06ec2d3d"),
                        "Folder", ItemProviderIds.mediaTypeItemProviderGuid);
                    CheckAndUpdateDefaultContentType<MediaType>(revision, new Guid("cc07b313-0843-4aa8-bbda-871c8da728c8"),
                        "Image", ItemProviderIds.mediaTypeItemProviderGuid);
                    // Reached only if all four checks finish; an exception skips the commit and
                    // goes straight to the finally block.
                    ExecutionContext.DatabasePersistence.CommitTransaction("test");
                }
                finally
                {
                    // Runs even when a check throws, so the session opened above does not stay
                    // open.
                    ExecutionContext.DatabasePersistence.CloseSession("test");
                }
            }

        }

        /// <summary>
        /// Finds the first revision item of type T whose alias equals defaultAlias but whose
        /// UniqueId differs from defaultId. If the database holds a type under defaultId, its id is
        /// switched to the revision's, so both sides then share one id for that alias. Example: the
        /// revision's Image type has id X and the database Image has the fixed id; afterwards the
        /// database Image has id X.
        /// </summary>
        private void CheckAndUpdateDefaultContentType<T>(Revision revision, Guid defaultId, string defaultAlias, Guid itemProviderId)
            where T : ContentTypeBase, new()
        {
            var items = revision.GetAllRevisionItems(itemProviderId);
            var deserializedContentTypes =
                items.Values.Select(x => x.Deserialize(ExecutionContext) as T)
                    .WhereNotNull();
            // A revision type that already uses defaultId is not a mismatch, so nothing changes
            // for it.
            var matchingContentType = deserializedContentTypes.FirstOrDefault(x => x.Alias == defaultAlias && x.UniqueId != defaultId);
            if (matchingContentType != null)
            {
                var contentTypeCrudProvider = (ContentTypePersisterBase<T>)ExecutionContext.DatabasePersistence.GetCrudForType(typeof(T));
                var defaultContentTypeIdentifier = ExecutionContext.CreateId(defaultId.ToString(), itemProviderId);
                var defaultContentType = contentTypeCrudProvider.RetrieveItem<T>(defaultContentTypeIdentifier);
                // If no type exists under defaultId, the database is left as it is.
                if (defaultContentType != null)
                {

                    contentTypeCrudProvider.ChangeUniqueId(defaultContentTypeIdentifier, matchingContentType.UniqueId);
                }


            }

        }
    }
}
