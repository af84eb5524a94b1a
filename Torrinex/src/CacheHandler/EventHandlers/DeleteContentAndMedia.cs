/*
 * Courier item event provider that deletes content and media for which marker files exist. Execute
 * reads every *.courier.delete file in the documents and media folders under ~/data/Revision and
 * takes the unique id from each file name. It looks up the matching umbracoNode ids in the
 * database, deepest level first, and deletes those items through the content or media service. It
 * returns early, logging at debug level, when the application context, its database context or the
 * database is missing.
 */
using System.IO;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Persistence;
using Umbraco.Core.Services;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Logging;
using Umbraco.Courier.Core.ProviderModel;
using IOHelper = Umbraco.Core.IO.IOHelper;

namespace Torrinex.CacheHandler.EventHandlers
{
    public class DeleteContentAndMedia : ItemEventProvider
    {
        public override string Alias
        {
            get { return "DeleteContentAndMedia"; }
        }

        public override void Execute(ItemIdentifier itemId, SerializableDictionary<string, string> parameters)
        {
            var context = ApplicationContext.Current;
            if (context == null)
            {
                CourierLogHelper.Debug<DeleteContentAndMedia>("app context is null");
                return;
            }
            if (context.DatabaseContext == null)
            {
                CourierLogHelper.Debug<DeleteContentAndMedia>("db context is null");
                return;
            }
            var dbContext = context.DatabaseContext.Database;
            if (dbContext == null)
            {
                CourierLogHelper.Debug<DeleteContentAndMedia>("db.database is null");
                return;
            }

            // Ensure documents to delete exist
            if (Directory.Exists(IOHelper.MapPath("~/data/Revision/documents/")))
            {
                IContentService contentService = context.Services.ContentService;
                // For example, '…/documents/abc.courier.delete' yields 'abc'. Document ids stay
                // strings here, while the media branch parses them to Guid.
                var documentsToDeleteIds = Directory.GetFiles(IOHelper.MapPath("~/data/Revision/documents/"), "*.courier.delete")
                    .Select(x =>
                    {
                        // The file name is taken by splitting on the platform's directory
                        // separator. The uniqueId is the text before the first dot.
                        var fileNameWithExt = x.Split(Path.DirectorySeparatorChar).Last();
                        return fileNameWithExt.Split('.').First();
                    })
                    .ToArray();

                if (documentsToDeleteIds.Any())
                {
                    // Unique ids with no umbracoNode row produce no id, so marker files for items
                    // that no longer exist are passed over.
                    var itemsToDelete = dbContext.Fetch<int>(
                        "SELECT id FROM umbracoNode Where uniqueId IN (@ids) order by level desc",
                        new { ids = documentsToDeleteIds });
                    // reverse by level so child nodes are deleted first.

                    if (itemsToDelete.Any())
                    {
                        var items = contentService.GetByIds(itemsToDelete);
                        foreach (var i in items)
                        {
                            // 0 is passed as the user id for the delete. The marker files
                            // themselves are not removed here.
                            contentService.Delete(i, 0);
                        }
                    }
                }
            }

            if (Directory.Exists(IOHelper.MapPath("~/data/Revision/media/")))
            {
                IMediaService mediaService = context.Services.MediaService;
                var mediaToDeleteIds = Directory.GetFiles(IOHelper.MapPath("~/data/Revision/media/"), "*.courier.delete")
                    .Select(x =>
                    {
                        var fileNameWithExt = x.Split(Path.DirectorySeparatorChar).Last();
                        var m = fileNameWithExt.Split('.').First();

                        // Guid.Parse throws FormatException when the text before the first dot is
                        // not a Guid. ToArray runs it for every file before any delete, so no
                        // media is deleted in that case.
                        return System.Guid.Parse(m);
                    })
                    .ToArray();
                CourierLogHelper.Debug<DeleteContentAndMedia>("found " + mediaToDeleteIds.Count() + " media guids");
                if (mediaToDeleteIds.Any())
                {
                    var itemsToDelete = dbContext.Fetch<int>(
                        "SELECT id FROM umbracoNode Where uniqueId IN (@ids) order by level desc",
                        new { ids = mediaToDeleteIds });
                    // reverse by level so child nodes are deleted first.

                    if (itemsToDelete.Any())
                    {
                        var items = mediaService.GetByIds(itemsToDelete);
                        foreach (var i in items)
                        {
                            mediaService.Delete(i, 0);
                        }
                    }
                }
            }
        }
    }
}
