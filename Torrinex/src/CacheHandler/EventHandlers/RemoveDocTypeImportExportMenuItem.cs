/*
 * Hides the import and export entries in the back-office document types tree menu. It handles the
 * static MenuRendering event and deletes items with those aliases before the menu is shown.
 */
using System.Linq;
using Umbraco.Core;
using Umbraco.Web.Trees;
using Umbraco.Web.WebApi.Filters;

namespace Torrinex.CacheHandler.EventHandlers
{
    public class RemoveDocTypeImportExportMenuItem
    {
        /// <summary>
        /// Each call attaches one more handler to the static event, which keeps the instance
        /// reachable.
        /// </summary>
        public static void Subscribe()
        {
            new RemoveDocTypeImportExportMenuItem();
        }
        
        public RemoveDocTypeImportExportMenuItem()
        {
            TreeControllerBase.MenuRendering += TreeControllerBase_MenuRendering;
        }

        private void TreeControllerBase_MenuRendering(TreeControllerBase sender, MenuRenderingEventArgs e)
        {
            if (sender.TreeAlias == "documentTypes")
            {
                // Items with null or blank aliases are skipped, and only the first item matching
                // each alias is removed.
                var import = e.Menu.Items.FirstOrDefault(x => x.Alias.IsNullOrWhiteSpace() == false && x.Alias.Equals("importDocumentType"));
                if (import != null)
                {
                    e.Menu.Items.Remove(import);
                }

                var export = e.Menu.Items.FirstOrDefault(x => x.Alias.IsNullOrWhiteSpace() == false && x.Alias.Equals("exportDocumentType"));
                if (export != null)
                {
                    e.Menu.Items.Remove(export);
                }
            }
        }
    }
}
