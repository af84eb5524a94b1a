/*
 * Converts Courier ContentProperty values into CmsPropertyData rows and queries or bulk-creates
 * those rows through an ISession. Update picks exactly one typed column from the property's DBType
 * string, and Create defers to it. GetProperties filters by node, and optionally by version and
 * property type. AddMissingForType saves an empty data row for a property type on every version of
 * every document of a content type, and optionally does the same for its child types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Common.Extensions;
using Umbraco.Courier.Core.Helpers;
using Umbraco.Courier.ItemProviders;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Helpers
{
    public class PropertyDataHelper
    {
        /// <summary>
        /// A null cp returns a row that carries only the property type, without calling Update. The
        /// row is never saved here.
        /// </summary>
        public static CmsPropertyData Create(ContentProperty cp, CmsPropertyType propType, ISession session)
        {
            var m = new CmsPropertyData();
            m.CmsPropertyType = propType;

            if (cp == null)
            {
                return m;
            }

            
            return Update(cp, m, session);
        }

        public static CmsPropertyData Update(ContentProperty cp, CmsPropertyData prop, ISession session)
        {
            // All four columns are cleared first, so a value stored under an earlier DBType does
            // not remain next to the new one.
            prop.DataDate = null;
            prop.DataNvarchar = null;
            prop.DataInt = null;
            prop.DataNtext = null;
            try
            {
                // A null value, or a DBType that matches none of the cases below, leaves every
                // column null.
                if (cp.Value != null)
                {
                    // The comparison ignores case, so "Integer" and "INTEGER" both match. A null
                    // DBType throws here and is rethrown below as a conversion error.
                    switch (cp.DBType.ToLower())
                    {

                        case "integer":
                            prop.DataInt = cp.Value.ToString().TryParseInt();
                            break;
                        case "date":
                            prop.DataDate = cp.Value.ToString().TryParseDateTime();
                            break;
                        case "ntext":
                            // Every ntext value is written to the error log before it is stored.
                            Logging._Error(cp.Value.ToString());
                            prop.DataNtext = cp.Value.ToString();
                            break;
                        case "nvarchar":
                            prop.DataNvarchar = cp.Value.ToString();
                            break;



                    }
                }


            }
            catch (Exception ex)
            {
                // Any failure in the conversion becomes a plain Exception whose message names the
                // alias, the value and the DBType.
                throw new Exception(string.Format("Could not convert propertydata for {0} from {1} to {2} ", cp.Alias, cp.Value, cp.DBType));
            }
            

            return prop;
        }

        /// <summary>
        /// Without versionId, the rows for every version of the node are returned.
        /// </summary>
        public static IList<CmsPropertyData> GetProperties(UmbracoNode node, Guid? versionId, ISession session)
        {
            var criteria = session.CreateCriteria<CmsPropertyData>()
                .Add(Restrictions.Eq("UmbracoNode.Id", node.Id));

            if(versionId.HasValue)
            {
                criteria.Add(Restrictions.Eq("VersionId", versionId));
            }

            var properties = criteria.List<CmsPropertyData>();


            return properties;
        }

        public static IList<CmsPropertyData> GetProperties(UmbracoNode node, List<int> confirmedTypes, Guid? versionId, ISession session)
        {
            var criteria = session.CreateCriteria<CmsPropertyData>()
                .Add(Restrictions.Eq("UmbracoNode.Id", node.Id));

            if (versionId.HasValue)
            {
                criteria.Add(Restrictions.Eq("VersionId", versionId));
            }

            // An empty confirmedTypes list adds no type filter at all, so it returns every type
            // rather than none. A null list throws.
            if (confirmedTypes.Count > 0)
            {
                criteria.Add(Restrictions.In("CmsPropertyType.Id", confirmedTypes));
            }

            var properties = criteria.List<CmsPropertyData>();


            return properties;
            
        }


        /// <summary>
        /// Uses the current doc type to get all of the docs of that type and adds the property to them all.
        /// Only applicaple for 
        /// content/media types only - not members types
        /// </summary>
        /// <param name="contentType"></param>
        /// <param name="propertyType"></param>
        public static void AddMissingForType(CmsContentType contentType, CmsPropertyType propertyType, bool includeChildTypes, ISession session)
        {
            // The document versions of this content type are fetched by the type's node id.
            var documents = DocumentHelper.GetDocumentVersionsWithType(contentType.UmbracoNode.Id, session);

            foreach (var doc in documents)
            {
                // Each new row links to the document's node and version, with every data column
                // left null. It does not check for an existing row with the same type and version.
                var newProp = new CmsPropertyData();
                newProp.CmsPropertyType = propertyType;
                newProp.UmbracoNode = doc.CmsContent.UmbracoNode;
                newProp.VersionId = doc.VersionId;
                session.Save(newProp);
                
            }

            if (includeChildTypes)
            {
                foreach (var child in contentType.Children)
                {
                    // Passing true recurses through the whole tree of child types, not just the
                    // direct children.
                    AddMissingForType(child, propertyType, true, session);
                }
            }
        }


    }
}
