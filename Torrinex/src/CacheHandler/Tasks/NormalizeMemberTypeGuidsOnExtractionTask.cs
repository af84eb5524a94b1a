/*
 * Makes member types in the database carry the same unique ids as the member types in a revision,
 * both for the types and for their properties. Run opens a session and transaction, and rejects
 * the revision if two of its member types share an alias. Then, for each revision member type, it
 * finds the database type by id, or by alias and rewrites that type's id. After that it copies
 * property ids across, matched by property alias. All writes go through the member type helper
 * with the current NHibernate session and are committed together, and finally closes the session
 * whether or not a step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Tasks;
using Umbraco.Courier.ItemProviders;
using Umbraco.Courier.Persistence.V6.NHibernate;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;
using Repository = Umbraco.Courier.Core.Repository;

namespace Torrinex.CacheHandler.Tasks
{
    public class NormalizeMemberTypeGuidsOnExtractionTask : BaseRevisionTask
    {

        public NormalizeMemberTypeGuidsOnExtractionTask(ExecutionContext executionContext, Repository source, Repository destination, string revisionAlias)
            : base(executionContext, source, destination)
        {

            RevisionAlias = revisionAlias;
            TaskDescription = "MemberType Properties GUID fix";
        }
        public override void Run()
        {
            using (var revision = Source.Provider.GetRevision(RevisionAlias))
            {
                try
                {
                    //Handle Members
                    ExecutionContext.DatabasePersistence.OpenSession("membertype");
                    ExecutionContext.DatabasePersistence.BeginTransaction("membertype");
                        var memberTypeProviderCrud = ExecutionContext.DatabasePersistence.GetCrudForType(typeof(MemberType));

                        // The helper used for alias lookups and id updates comes from this cast,
                        // so the persistence in use must be an NHibernateProvider.
                        var nhibernatePersister = (NHibernateProvider)ExecutionContext.DatabasePersistence; 
                        var allItems = revision.GetAllRevisionItems(ItemProviderIds.memberTypeItemProviderGuid);

                        // Aliases seen so far. A second member type with an already listed alias
                        // throws before any database write, and the commit is then skipped.
                        var listedAliases = new List<string>();
                        foreach (var memberType in allItems.Values.Select(x => x.Deserialize(ExecutionContext) as MemberType))
                        {
                            if (!listedAliases.Contains(memberType.Alias))
                            {
                                listedAliases.Add(memberType.Alias);
                            }
                            else
                            {
                                throw new InvalidOperationException("Duplicates member types found.");
                            }
                        }
                        // The same helper and session object are passed to every lookup and update
                        // below.
                        var memberTypeHelper = nhibernatePersister.MemberTypeHelper;
                        var session = NHibernateProvider.GetCurrentSession();
                        // Deserializes the items a second time instead of reusing the first pass.
                        // The Select is lazy, so each item is deserialized as the loop below
                        // reaches it.
                        var membertypes = allItems.Values.Select(x => x.Deserialize(ExecutionContext) as MemberType);
                        //Now all aliases are different, so lets iterate the collection, getting the alias match.
                        foreach (var memberType in membertypes)
                        {
                            //1st check if there is a member type matching the Id of the one in revision, if so there is nothing to do
                            var matchingMemberType = memberTypeProviderCrud.RetrieveItem<MemberType>(ExecutionContext.CreateId(memberType.UniqueId.ToString(), ItemProviderIds.memberTypeItemProviderGuid));
                            if (matchingMemberType == null)
                            {
                                //2nd check if there is a member type matching the alias of the one in revision, in which case, we need to update it
                                var existingMemberTypeByAlias = memberTypeHelper.GetMemberTypeByAlias(memberType.Alias, session);

                                // If the alias has no match either, this member type gets no
                                // property step. Otherwise the type is read again by the revision
                                // id, so the property step works on the record that now carries
                                // that id.
                                if (existingMemberTypeByAlias != null)
                                {
                                    memberTypeHelper.UpdateMemberTypeUniqueId(existingMemberTypeByAlias,
                                        memberType.UniqueId, session);

                                    matchingMemberType =
                                        memberTypeProviderCrud.RetrieveItem<MemberType>(ExecutionContext.CreateId(
                                            memberType.UniqueId.ToString(), 
                                            ItemProviderIds.memberTypeItemProviderGuid));
                                }
                            }

                            //3rd step, if they are not null, we have to check property uniqueIds
                            if (matchingMemberType != null)
                            {
                                // A database property with no same-alias property in the revision
                                // keeps its id. Revision properties that are not in the database
                                // are ignored.
                                foreach (var dbProperty in matchingMemberType.Properties)
                                {
                                    var matchingProperty = memberType.Properties.FirstOrDefault(x => x.Alias == dbProperty.Alias);
                                    if (matchingProperty != null)
                                    {
                                        // Example: database property bio has id A and revision bio
                                        // has id B, so bio is set to B; properties whose ids
                                        // already match are left alone.
                                        if (dbProperty.UniqueId != matchingProperty.UniqueId)
                                        {
                                            //lets update the Umbraco property
                                            dbProperty.UniqueId = matchingProperty.UniqueId;
                                            // The helper finds the property by member type alias
                                            // and property alias, not by its old id.
                                            memberTypeHelper.UpdatePropertyTypeUniqueId(matchingMemberType.Alias, dbProperty.Alias,
                                                matchingProperty.UniqueId, session);
                                        }
                                    }
                                }
                            }
                        }
                    // Reached only if no duplicate alias was found and every lookup and update
                    // succeeded.
                    ExecutionContext.DatabasePersistence.CommitTransaction("membertype");
                }
                finally
                {
                    ExecutionContext.DatabasePersistence.CloseSession("membertype");
                }
            }
        }
    }
}
