using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Torrinex.CacheHandler;
using Umbraco.Core;
using Umbraco.Core.Events;
using Umbraco.Web.Models.Trees;
using Umbraco.Web.Trees;

namespace Torrinex.CacheHandler.UI.Tree
{
    public class TreeIntergration : ApplicationEventHandler
    {
        protected override void ApplicationStarted(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext)
        {
            // The handler is subscribed once at application start and never removed, so it runs
            // for every tree menu rendered afterwards.
            TreeControllerBase.MenuRendering += this.TreeControllerBase_MenuRendering;
        }

        private void TreeControllerBase_MenuRendering(TreeControllerBase sender, MenuRenderingEventArgs e)
        {
            //We check on either the content tree or the media tree
            var cpTreeAliases = new[] { "content", "media" };
            var treeAlias = sender.TreeAlias;
            if (string.IsNullOrEmpty(treeAlias))
            {
                //In this case we need to go and get the TreeAlias from the query string it seems.
                treeAlias = e.QueryStrings.Get("TreeType");
            }

            // Only the content and media trees get these items, and the comparison is
            // case-sensitive, so an alias arriving from the query string in another casing adds
            // nothing. A menu that already holds these items, from TreeIntegration, is left alone.
            if (cpTreeAliases.Contains(treeAlias) && !e.Menu.Items.Any(i => i.Name == "Queue for transfer" || i.Name == "Restore"))
            {
                var queueItem = new MenuItem();
                queueItem.Name = "Queue for transfer";
                queueItem.Icon = "umb-deploy";
                queueItem.SeperatorBefore = true;
                // The dialog path is relative to the back office and must match the deploy
                // plugin's view location.
                queueItem.LaunchDialogView("../app_plugins/deploy/views/queue.html", "Queue for transfer");
                // Offered only when there is a next environment to transfer to.
                if (new EnvironmentHelper(HttpContext.Current.Request.Url.Authority).GetNextEnvironment() != null)
                    e.Menu.Items.Add(queueItem);

                //The root of a tree also gets a restore menu item.
                if (e.NodeId == "-1")
                {
                    var treeRootItem = new MenuItem();
                    treeRootItem.Name = "Restore";
                    treeRootItem.Icon = "download";
                    treeRootItem.SeperatorBefore = false;
                    treeRootItem.LaunchDialogView("../app_plugins/deploy/views/restore.html", "Restore");
                    e.Menu.Items.Add(treeRootItem);
                }
            }
        }
    }
}
