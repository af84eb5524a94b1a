/*
 * Supplies three fixed groupings of Courier item provider ids. One is a plain list of content-side
 * providers: documents, media, files, tags, access and redirects. The other two are filter
 * collections, one over type-definition providers and one over document, media, tag and property
 * data providers. Each call builds a new list or collection, so a caller can change its result
 * without affecting later calls.
 */
using System;
using System.Collections.Generic;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Collections;

namespace Torrinex.CacheHandler
{
    internal class ProviderFilters
    {
        /// <summary>
        /// Returns eight provider ids: documents, property data, media, media property data, files,
        /// tag relations, public access and redirect urls.
        /// </summary>
        internal static IEnumerable<Guid> GetNonSchemaProviders()
        {
            var notAllowedProviders = new List<Guid>
            {
                ItemProviderIds.documentItemProviderGuid,
                ItemProviderIds.propertyDataItemProviderGuid,
                ItemProviderIds.mediaItemProviderGuid,
                ItemProviderIds.mediapropertyDataItemProviderGuid,
                ItemProviderIds.FileItemProviderGuid,
                ItemProviderIds.tagRelationsProviderGuid,
                ItemProviderIds.accessItemProviderGuid,
                ItemProviderIds.redirectUrlItemProviderGuid
            };

            return notAllowedProviders;
        }

        /// <summary>
        /// Adds twelve providers that deal with definitions rather than content. These are data
        /// type containers, data types and prevalues, document and media types with their
        /// containers, member groups and types, stylesheets and their properties, and templates.
        /// </summary>
        internal static ItemIdentifierFilterCollection CreateNonSchemaFilter()
        {
            var filters = new ItemIdentifierFilterCollection();
            filters.AddFilter(ItemProviderIds.dataTypeContainerItemProviderGuid);
            filters.AddFilter(ItemProviderIds.dataTypeItemProviderGuid);
            filters.AddFilter(ItemProviderIds.dataTypePrevalueItemProviderGuid);
            filters.AddFilter(ItemProviderIds.documentTypeContainerItemProviderGuid);
            filters.AddFilter(ItemProviderIds.documentTypeItemProviderGuid);
            filters.AddFilter(ItemProviderIds.mediaTypeContainerItemProviderGuid);
            filters.AddFilter(ItemProviderIds.mediaTypeItemProviderGuid);
            filters.AddFilter(ItemProviderIds.memberGroupItemProviderGuid);
            filters.AddFilter(ItemProviderIds.memberTypeItemProviderGuid);
            filters.AddFilter(ItemProviderIds.stylesheetItemProviderGuid);
            filters.AddFilter(ItemProviderIds.stylesheetPropertyItemProviderGuid);
            filters.AddFilter(ItemProviderIds.templateItemProviderGuid);
            return filters;
        }

        /// <summary>
        /// Adds four providers only. Compared with the list from GetNonSchemaProviders, it leaves
        /// out media property data, files, access and redirect urls.
        /// </summary>
        internal static ItemIdentifierFilterCollection CreateSchemaOnlyFilter()
        {
            var filters = new ItemIdentifierFilterCollection();
            filters.AddFilter(ItemProviderIds.documentItemProviderGuid);
            filters.AddFilter(ItemProviderIds.mediaItemProviderGuid);
            filters.AddFilter(ItemProviderIds.tagRelationsProviderGuid);
            filters.AddFilter(ItemProviderIds.propertyDataItemProviderGuid);
            return filters;
        }
    }
}
