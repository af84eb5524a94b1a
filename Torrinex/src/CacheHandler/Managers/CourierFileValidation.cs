/*
 * Scans the cache data folder for Courier item files whose aliases clash and, when any are found,
 * marks the deploy as failed, logs the details and throws. CheckForDuplicateAliases loads each
 * .courier file in every immediate subfolder as XML. It keeps the file's Alias, Name and UniqueId
 * plus those of its property children, and groups one folder's entries by alias. Every group with
 * more than one entry adds lines to a text report that grows across folders. After all folders are
 * read, a non-empty report becomes an InvalidDataException that is passed to
 * DeployMarkerHelper.Failed, logged and thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Umbraco.Courier.Core.Logging;
using Torrinex.CacheHandler.FileSystems;
using Torrinex.CacheHandler.Markers;
using Torrinex.CacheHandler.Messaging;
using TrackingLabels = Torrinex.CacheHandler.Messaging.TrackingLabels;
using Torrinex.CacheHandler.Models;

namespace Torrinex.CacheHandler.Managers
{
    /// <summary>
    /// Class to handle Courier file validation tasks
    /// </summary>
    internal class CourierFileValidation
    {
        private readonly IFileSystem _fileSystem;
        /// <summary>
        /// Built with a no-op retry callback; Failed is only called here with Guid.Empty, so the
        /// retry scheduling branch that would use the callback is never reached from this class.
        /// </summary>
        private readonly DeployMarkerHelper _markerHelper;


        public CourierFileValidation(IFileSystem fileSystem, IMessagingService messagingService)
        {
            _fileSystem = fileSystem;
            _markerHelper = new DeployMarkerHelper(_fileSystem, messagingService, () => { });
        }

        /// <summary>
        /// This method validates the clone package for duplicated content and throws exception if duplicates are found
        /// </summary>
        /// <exception cref="InvalidDataException"></exception>
        internal void CheckForDuplicateAliases()
        {
            // A blank path or a missing folder means there is nothing to validate, and the method
            // returns without error.
            string clonePackageFullPath = _fileSystem.AbsoluteCacheDataFolderPath;
            if (!string.IsNullOrWhiteSpace(clonePackageFullPath)
                && Directory.Exists(clonePackageFullPath))
            {
                // Both reports accumulate over every folder: duplicateItems lists each clashing
                // item, while parentItems lists the properties of those clashing items that have
                // any.
                var duplicateItems = string.Empty;
                var parentItems = string.Empty;
                DirectoryInfo[] directories = new DirectoryInfo(clonePackageFullPath).GetDirectories();
                foreach (var directory in directories)
                {
                    FileInfo[] files = new DirectoryInfo(directory.FullName).GetFiles();
                    // Reset per folder, so aliases are only compared within one folder; the same
                    // alias in two different folders is not reported.
                    var docTypeMetas = new List<CourierFileValidationItem>();
                    // The extension match is case-sensitive and GetFiles is not recursive, so only
                    // files directly inside each subfolder that end exactly in .courier are read;
                    // files in the root folder itself are never scanned.
                    foreach (var file in files.Where(f => f.Extension == ".courier"))
                    {
                        using (var streamReader = new StreamReader(file.FullName))
                        {
                            var doc = new XmlDocument();
                            // A malformed XML file makes Load throw, which ends the whole check
                            // before any marker is written.
                            doc.Load(streamReader);
                            if (doc.DocumentElement != null)
                            {
                                var rootElementName = doc.DocumentElement.Name;
                                // These paths are relative to the document node, so each selects a
                                // direct child of the root element, whatever that element is
                                // called.
                                var name = doc.SelectSingleNode(string.Format("{0}/Name", rootElementName));
                                var alias = doc.SelectSingleNode(string.Format("{0}/Alias", rootElementName));
                                var uniqueId = doc.SelectSingleNode(string.Format("{0}/UniqueId", rootElementName));
                                var properties = doc.SelectSingleNode(string.Format("{0}/Properties", rootElementName));
                                var itemDetail = new CourierFileValidationItem { Properties = new List<CourierFileValidationItem>() };

                                if (properties != null)
                                {
                                    // Every child of Properties becomes an entry even when it has
                                    // none of the expected subnodes; missing values stay empty
                                    // strings and a repeated subnode overwrites the earlier one.
                                    foreach (XmlNode prop in properties.ChildNodes)
                                    {
                                        var propName = string.Empty;
                                        var propAlias = string.Empty;
                                        var propGuid = string.Empty;

                                        foreach (XmlNode c in prop.ChildNodes)
                                        {
                                            switch (c.Name)
                                            {
                                                case "Name":
                                                    propName = c.InnerText;
                                                    break;
                                                case "Alias":
                                                    propAlias = c.InnerText;
                                                    break;
                                                case "UniqueId":
                                                    propGuid = c.InnerText;
                                                    break;
                                            }
                                        }

                                        itemDetail.Properties.Add(new CourierFileValidationItem
                                        {
                                            Alias = propAlias,
                                            Name = propName,
                                            Guid = propGuid
                                        });
                                    }
                                }

                                // A file lacking any of the three top-level nodes is left out of
                                // the comparison, together with the properties parsed above.
                                if (alias != null && name != null && uniqueId != null)
                                {
                                    itemDetail.Alias = alias.InnerText;
                                    itemDetail.Name = name.InnerText;
                                    itemDetail.Guid = uniqueId.InnerText;
                                    itemDetail.Filename = file.FullName;

                                    docTypeMetas.Add(itemDetail);
                                }
                            }
                        }
                    }

                    // Grouping uses default string equality, so aliases differing only in case are
                    // not duplicates. For aliases home, home and page in one folder, only home is
                    // yielded, and the loop below adds both home entries to the report.
                    var duplicateDocTypeMetas = docTypeMetas.GroupBy(s => s.Alias)
                       .Where(group => group.Count() > 1)
                       .Select(group => group.Key);

                    if (duplicateDocTypeMetas.Any())
                    {
                        foreach (var duplicateItem in duplicateDocTypeMetas.ToArray())
                        {
                            var items = docTypeMetas.Where(x => x.Alias == duplicateItem);
                            foreach (var item in items)
                            {
                                duplicateItems += string.Format(
                                    "\n\tDirectory: {0} Alias: {1} Name: {2} Guid: {3}",
                                    directory.Name, item.Alias, item.Name, item.Guid);

                                // Property listings go only to parentItems, which feeds the logged
                                // message rather than the thrown one.
                                if (item.Properties.Any())
                                {
                                    parentItems += string.Format("\n\tThe file {0} has the following properties:", item.Filename);

                                    foreach (var itemProperty in item.Properties.OrderBy(x => x.Alias))
                                    {
                                        parentItems += string.Format(
                                            "\n\tAlias: {0} Name: {1} Guid: {2}",
                                            itemProperty.Alias, itemProperty.Name, itemProperty.Guid);
                                    }
                                }
                            }
                        }
                    }
                }

                if (!string.IsNullOrEmpty(duplicateItems))
                {
                    // The thrown message carries the duplicate list and adds a pointer to the log
                    // only when property details were collected.
                    var ex = new InvalidDataException(
                        string.Format("{0} {1}{2}", "Error in Courier files containing site structure. Duplicate aliases found! Please refer to https://our.umbraco.org/documentation/Umbraco-Cloud/Troubleshooting/Courier/Structure-Errors-Courier/ to troubleshoot this error.",
                                        (parentItems == string.Empty ? string.Empty : "More details can be found in the Courier log file."),
                                        duplicateItems));

                    // Guid.Empty skips the retry flow, so the deploy is recorded as failed; this
                    // marker is written before the exception leaves the method.
                    this._markerHelper.Failed<DeployManager>(
                        ex.Message, ex, Guid.Empty, TrackingLabels.DuplicateAlias);

                    // The logged exception holds the property listings when there are any, and
                    // otherwise the same duplicate list as the thrown one.
                    var log = new InvalidDataException(
                        string.Format("{0} {1}", "Error in Courier files containing site structure. Duplicate aliases found! Please refer to https://our.umbraco.org/documentation/Umbraco-Cloud/Troubleshooting/Courier/Structure-Errors-Courier/ to troubleshoot this error.", (parentItems == string.Empty ? duplicateItems : parentItems)));
                    CourierLogHelper.Error<DeployManager>("", log);
                    throw ex;
                }
            }
        }
    }
}
