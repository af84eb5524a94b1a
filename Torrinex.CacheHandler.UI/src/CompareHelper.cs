/*
 * Builds difference reports between the local and a remote copy of Courier items, limited to data
 * types, document types and media types. A caller asks CompareSupported or goes straight to the
 * public Compare, which packages the item from both targets and hands the two packages to a
 * private dispatcher that picks a type-specific comparison. Each comparison collects
 * ItemCompareIssue entries into one list that becomes the report's Issues. Every value difference
 * found through CompareValue is also appended as a text block to a log file in the revision
 * folder, so the log grows across calls made on the same folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Torrinex.CacheHandler.UI.Models;
using Umbraco.Core;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Interfaces;
using Umbraco.Courier.ItemProviders;
using System.IO;
using File = System.IO.File;

namespace Torrinex.CacheHandler.UI
{
    internal class CompareHelper
    {
        /// <summary>
        /// Remote side of the comparison; its Package result is treated as the remote item.
        /// </summary>
        private readonly IPackagingTarget _target;
        /// <summary>
        /// Local side; its Package result is treated as the local item.
        /// </summary>
        private readonly IPackagingTarget _local;
        /// <summary>
        /// Log file that CompareValue appends to; it is not cleared by this class.
        /// </summary>
        private readonly string _logPath;

        /// <summary>
        /// All four arguments must be present, or construction throws; context is only checked, not
        /// kept.
        /// </summary>
        public CompareHelper(ExecutionContext context, IPackagingTarget target, IPackagingTarget local, string revisionFolder)
        {
            if (context == null) throw new ArgumentNullException("context");
            if (target == null) throw new ArgumentNullException("target");
            if (local == null) throw new ArgumentNullException("local");
            if (string.IsNullOrWhiteSpace(revisionFolder))
                throw new ArgumentException("Value cannot be null or whitespace.", "revisionFolder");

            _target = target;
            _local = local;
            _logPath = Path.Combine(revisionFolder, "comparelog.txt");
        }

        /// <summary>
        /// Only the three provider ids listed below count as supported; any other id makes the
        /// public Compare return an empty report.
        /// </summary>
        public bool CompareSupported(Guid providerGuid)
        {
            var providers = new[]
            {
                ItemProviderIds.documentTypeItemProviderGuid,
                ItemProviderIds.dataTypeItemProviderGuid,
                ItemProviderIds.mediaTypeItemProviderGuid,
            };

            return providers.Contains(providerGuid);
        }

        /// <summary>
        /// Unsupported providers short-circuit before either target is asked to package anything,
        /// so the returned report carries only the id and name.
        /// </summary>
        public ItemCompareReport Compare(ItemIdentifier id, string name)
        {
            if (!CompareSupported(id.ProviderId)) return new ItemCompareReport(id, name);

            var remote = _target.Package(id);
            var local = _local.Package(id);

            // The package order matters here, as the private overload takes local first and remote
            // second.
            return Compare(local, remote);
        }

        /// <summary>
        /// Dispatches on the local item's provider id; the casts below rely on Package returning
        /// the matching Courier item class for that provider.
        /// </summary>
        private ItemCompareReport Compare(Item local = null, Item remote = null)
        {
            // A missing remote package is reported as a single issue instead of being compared,
            // and no log entry is written for it.
            if (remote == null)
            {
                var report = new ItemCompareReport(local.ItemId, local.Name)
                {
                    Issues = new List<ItemCompareIssue>()
                             {
                                 new ItemCompareIssue 
                                 { 
                                     Description = "This item has not been deployed to the remote website yet",
                                     Title = "Item not found"
                                 }
                             }
                };
                return report;
            }

            if (local.ItemId.ProviderId == ItemProviderIds.dataTypeItemProviderGuid)
            {
                return CompareDataTypes((DataType)local, (DataType)remote);
            }

            if (local.ItemId.ProviderId == ItemProviderIds.documentTypeItemProviderGuid)
            {
                return CompareDocumentTypes((DocumentType)local, (DocumentType)remote);
            }

            if (local.ItemId.ProviderId == ItemProviderIds.mediaTypeItemProviderGuid)
            {
                return CompareMediaTypes((MediaType)local, (MediaType)remote);
            }

            // Reached only for a provider outside the three handled here, which the public Compare
            // already filters out.
            throw new ArgumentException("No valid comparison found for this provider");
        }

        /// <summary>
        /// TimeSpan is the whole difference in seconds. A 2-minute-5-second gap gives 125.
        /// </summary>
        private ItemCompareReport CompareDataTypes(DataType local, DataType remote)
        {
            var report = new ItemCompareReport(local.ItemId, local.Name) 
            { 
                TimeSpan = (int)remote.TimeStamp.Subtract(local.TimeStamp).TotalSeconds 
            };

            var issues = new List<ItemCompareIssue>();

            CompareValue(local.Name, remote.Name, issues, "Name");
            CompareValue(local.DataBaseDataType, remote.DataBaseDataType, issues, "DataBaseDataType");
            CompareValue(local.PropertyEditorAlias, remote.PropertyEditorAlias, issues, "PropertyEditorAlias");
            // Only the number of pre-values is compared here; their contents are checked by the
            // Configuration comparison below.
            CompareValue(local.Prevalues.Count, remote.Prevalues.Count, issues, "Prevalues",
                "Number of datatype pre-values are different",
                "Local has " + local.Prevalues.Count + ", remote website has " + remote.Prevalues.Count);
            // Values are sorted by SortOrder, then Alias, so ordering in the packages does not
            // matter. They are joined with a line break, so values "ab","c" and "a","bc" differ.
            CompareValue(
                string.Join("\n", local.Prevalues.OrderBy(x => x.SortOrder).ThenBy(x => x.Alias).Select(x => x.Value)).Trim(),
                string.Join("\n", remote.Prevalues.OrderBy(x => x.SortOrder).ThenBy(x => x.Alias).Select(x => x.Value)).Trim(),
                issues, "Configuration",
                "Datatype configuration has changed",
                "The configuration on local is different from the configuration on the remote website");

            report.Issues = issues;

            return report;
        }

        /// <summary>
        /// Shared checks for document and media types. The issue list is handed back through the
        /// out parameter so callers can keep adding to it after the report is built.
        /// </summary>
        private ItemCompareReport CompareContentTypes(ContentTypeCompositionBase local, ContentTypeCompositionBase remote, out List<ItemCompareIssue> issues)
        {
            var report = new ItemCompareReport(local.ItemId, local.Name)
            {
                TimeSpan = (int)remote.TimeStamp.Subtract(local.TimeStamp).TotalSeconds
            };

            // This same list instance is later assigned to report.Issues, so issues added by a
            // caller afterwards still show up in the report.
            issues = new List<ItemCompareIssue>();

            CompareValue(local.Name, remote.Name, issues, "Name");

            CompareValue(local.Alias, remote.Alias, issues, "Alias");
            CompareValue(local.AllowAtRoot, remote.AllowAtRoot, issues, "AllowAtRoot");
            CompareValue(local.Description, remote.Description, issues, "Description");
            CompareValue(local.Icon, remote.Icon, issues, "Icon");
            CompareValue(local.IsContainer, remote.IsContainer, issues, "IsContainer", "Enabled as container", "There is a difference between the enabled as container setting");
            CompareValue(local.Thumbnail, remote.Thumbnail, issues, "Thumbnail");

            // The joined strings depend on element order, so the same child types listed in a
            // different order are reported as a change.
            CompareValue(string.Join(",", local.AllowedChildContentTypes), string.Join(",", remote.AllowedChildContentTypes), issues, "AllowedChildContentTypes",
                "Allowed Content types are different",
                "The remote website allow a different collection of child content types");

            CompareValue(string.Join(",", local.MasterContentTypes), string.Join(",", remote.MasterContentTypes), issues, "MasterContentTypes",
                "The content type composition is different",
                "The remote website has a different content type composition");

            // Tabs are compared by count only; renamed or reordered tabs with the same count raise
            // no issue here.
            CompareValue(local.Tabs.Count, remote.Tabs.Count, issues, "Tabs",
                "Number of tabs are different",
                "Local has " + local.Tabs.Count + ", remote website has " + remote.Tabs.Count);

            // Property-level issues go into the same list, after the type-level ones.
            CompareProperties(local.Properties, remote.Properties, issues);

            report.Issues = issues;

            return report;
        }

        private ItemCompareReport CompareDocumentTypes(DocumentType local, DocumentType remote)
        {
            List<ItemCompareIssue> issues;
            // The report already references issues, so the two template checks below extend it
            // without reassigning Issues.
            var report = CompareContentTypes(local, remote, out issues);

            // No title is passed, so the issue has a null Title and only the log gets the generic
            // fallback line.
            CompareValue(local.DefaultTemplate, remote.DefaultTemplate, issues, "Default Template");

            // Like the child type list, AllowedTemplates is compared as an ordered comma-joined
            // string.
            CompareValue(string.Join(",", local.AllowedTemplates), string.Join(",", remote.AllowedTemplates), issues, "AllowedTemplates",
                "Allowed templates are different",
                "The remote website allow a different collection of templates");

            return report;
        }

        /// <summary>
        /// Media types get only the shared content type checks.
        /// </summary>
        private ItemCompareReport CompareMediaTypes(MediaType local, MediaType remote)
        {
            List<ItemCompareIssue> issues;
            var report = CompareContentTypes(local, remote, out issues);

            return report;
        }

        /// <summary>
        /// Properties are matched by UniqueId, not by name or alias, so a renamed field is still
        /// paired with its counterpart and reported as a name change.
        /// </summary>
        private void CompareProperties(List<ContentTypeProperty> localProperties, List<ContentTypeProperty> remoteProperties,
            List<ItemCompareIssue> issues)
        {
            // Id lists used for the membership tests in both loops.
            var localProps = localProperties.Select(x => x.UniqueId).ToList();
            var remoteProps = remoteProperties.Select(x => x.UniqueId).ToList();

            foreach (var contentTypeProperty in localProperties)
            {
                // A local field with no remote match gets a NoRemote issue; this path does not
                // write to the log file.
                if (!remoteProps.Contains(contentTypeProperty.UniqueId))
                {
                    issues.Add(new ItemCompareIssue
                    {
                        Title = "The '" + contentTypeProperty.Name + "' field is missing",
                        Description = "The remote website does not have the field '" + contentTypeProperty.Name + "'",
                        State = ItemCompareState.NoRemote,
                    });
                }
                else
                {
                    // If several remote properties share the id, only the first is compared.
                    var remoteProperty = remoteProperties.First(property => property.UniqueId == contentTypeProperty.UniqueId);

                    // Each check below passes a field-specific title and description, so the issue
                    // and log name the field by its local name.
                    CompareValue(contentTypeProperty.DataTypeDefinitionId, remoteProperty.DataTypeDefinitionId, issues, "DataTypeDefinitionId",
                        "The '" + contentTypeProperty.Name + "' field's editor is different",
                        "The remote website uses a different editor for the '" + contentTypeProperty.Name + "' field");

                    CompareValue(contentTypeProperty.Name, remoteProperty.Name, issues, "Name",
                        "The '" + contentTypeProperty.Name + "' field's name is different",
                        "The remote website uses a different name for the '" + contentTypeProperty.Name + "' field");

                    CompareValue(contentTypeProperty.Alias, remoteProperty.Alias, issues, "Alias",
                        "The '" + contentTypeProperty.Name + "' field's alias is different",
                        "The remote website uses a different alias for the '" + contentTypeProperty.Name + "' field");

                    CompareValue(contentTypeProperty.Description, remoteProperty.Description, issues, "Description",
                        "The '" + contentTypeProperty.Name + "' field's description is different",
                        "The remote website uses a different description for the '" + contentTypeProperty.Name + "' field");

                    CompareValue(contentTypeProperty.TabCaption, remoteProperty.TabCaption, issues, "Tabcaption",
                        "The '" + contentTypeProperty.Name + "' field's tab is different",
                        "The remote website has the '" + contentTypeProperty.Name + "' field on a different tab");

                    CompareValue(contentTypeProperty.SortOrder, remoteProperty.SortOrder, issues, "SortOrder",
                        "The '" + contentTypeProperty.Name + "' field's sort order is different",
                        "The remote website has a different sort order for the '" + contentTypeProperty.Name + "' field");

                    CompareValue(contentTypeProperty.Validation, remoteProperty.Validation, issues, "Validation",
                        "The '" + contentTypeProperty.Name + "' field's validation setting is different",
                        "The remote website uses a different regular expression for validating the '" + contentTypeProperty.Name + "' field");

                    CompareValue(contentTypeProperty.Mandatory, remoteProperty.Mandatory, issues, "Mandatory",
                        "The '" + contentTypeProperty.Name + "' field's mandatory setting is different",
                        "The remote website uses a different mandatory validation on the '" + contentTypeProperty.Name + "' field");
                }
            }


            // Second pass finds remote-only fields and marks them NoLocal, again without logging.
            foreach (var contentTypeProperty in remoteProperties.Where(x => !localProps.Contains(x.UniqueId)))
            {
                issues.Add(new ItemCompareIssue
                {
                    Title = "'" + contentTypeProperty.Name + "' field is missing",
                    Description = "The local website does not have the field '" + contentTypeProperty.Name + "'",
                    State = ItemCompareState.NoLocal,
                });
            }
        }

        /// <summary>
        /// Records a Changed issue when the two values differ and writes a readable entry to the
        /// log. Values arrive boxed, so for example AllowAtRoot true against false fails Equals and
        /// produces an issue with Property "AllowAtRoot" and a null Title.
        /// </summary>
        private void CompareValue(object local, object remote, List<ItemCompareIssue> issues, string property, string title = null, string description = null)
        {
            // Two nulls count as equal, so nothing is recorded.
            if (local == null && remote == null) return;

            // A single null side is always a difference; otherwise the local value's Equals
            // decides, which for strings means an exact, case-sensitive match.
            if (local == null || remote == null || !local.Equals(remote))
            {
                issues.Add(new ItemCompareIssue
                {
                    Description = description,
                    Title = title,
                    Property = property,
                    State = ItemCompareState.Changed,
                });

                var sb = new StringBuilder();
                // When no title was given, the log falls back to a generic sentence naming the
                // property, while the issue itself keeps the null title.
                if (!string.IsNullOrEmpty(title))
                {
                    sb.AppendLine(title);
                }
                else
                {
                    sb.AppendLine(string.Format("The local version of the property {0} is different from the remote version", property));
                }

                if (!string.IsNullOrEmpty(description))
                {
                    sb.AppendLine(description);
                }
                // Blank line separates the explanation from the two quoted values.
                sb.AppendLine("");

                // Each value is written in single quotes so empty strings and surrounding spaces
                // stay visible in the log.
                sb.AppendLine("Local value: ").AppendLine("'" + local.IfNull(x => "null") + "'");
                sb.AppendLine("");
                sb.AppendLine("Remote value: ").AppendLine("'" + remote.IfNull(x => "null") + "'");
                // Separator line marks the end of one difference entry.
                sb.AppendLine("-------------------------------------------");
                sb.AppendLine("");

                // AppendAllText creates the file on first use and appends on later calls, so
                // entries from every comparison run against this folder pile up.
                File.AppendAllText(_logPath, sb.ToString());

            }
        }
    }
}
