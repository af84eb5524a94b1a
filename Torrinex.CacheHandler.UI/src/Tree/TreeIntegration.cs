/*
 * Adds deploy actions to the context menus of the content, media and blueprints trees by handling
 * MenuRendering, which is subscribed once at application start. "Queue for transfer" appears when
 * the request host has a next environment. "Restore" appears only on the root node when restore is
 * allowed. Both items open dialog views under app_plugins/deploy.
 */
namespace Torrinex.CacheHandler.UI.Tree
{
    using System.Linq;
    using System.Web;
    using Umbraco.Core;
    using Umbraco.Web.Models.Trees;
    using Umbraco.Web.Trees;

    /// <summary>
    /// Integrate our deployment functions into the content, media and blueprint trees
    /// </summary>
    public class TreeIntegration : ApplicationEventHandler
    {
        protected override void ApplicationStarted(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext)
        {
            TreeControllerBase.MenuRendering += TreeControllerBase_MenuRendering;
        }

        /// <summary>
        /// Opportunity to overwrite/replace default menus
        /// </summary>
        private void TreeControllerBase_MenuRendering(TreeControllerBase sender, MenuRenderingEventArgs e)
        {
            var contentTrees = new[] { "content", "media", "blueprints" };
            var treeType = sender.TreeAlias;
            // When the sender has no tree alias, the TreeType query string decides which tree this
            // is.
            if (string.IsNullOrEmpty(treeType)) treeType = e.QueryStrings.Get("TreeType");
            // A menu that already holds these items, from TreeIntergration, is left alone.
            if (contentTrees.Contains(treeType) && !e.Menu.Items.Any(i => i.Name == "Queue for transfer" || i.Name == "Restore"))
            {
                // Environments are looked up by the host and port of the current request.
                var envHelper = new EnvironmentHelper(HttpContext.Current.Request.Url.Authority);
                if (envHelper.GetNextEnvironment() != null)
                {
                    var transferMenu = new MenuItem
                    {
                        Name = "Queue for transfer",
                        Icon = "umb-deploy",
                        SeperatorBefore = true
                    };
                    transferMenu.LaunchDialogView("../app_plugins/deploy/views/queue.html", "Queue for transfer");
                    e.Menu.Items.Add(transferMenu);
                }

                // NodeId "-1" is the tree root, so Restore is offered for the whole tree and not
                // for single nodes.
                if (e.NodeId == "-1" && envHelper.AllowRestoreDialog())
                {
                    var restoreMenu = new MenuItem
                    {
                        Name = "Restore",
                        Icon = "download",
                        SeperatorBefore = false
                    };
                    restoreMenu.LaunchDialogView("../app_plugins/deploy/views/restore.html", "Restore");
                    e.Menu.Items.Add(restoreMenu);
                }

            }
        }
    }
}
