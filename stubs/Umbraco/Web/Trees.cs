// Stand-in for the CMS host: tree menus. A menu starts with the host's own items and is handed
// to the MenuRendering handlers before it is returned.
using System.Collections.Generic;
using System.Net.Http.Formatting;
using System.Web.Http;
using Umbraco.Core.Events;
using Umbraco.Web.Models.Trees;
using Umbraco.Web.WebApi;

namespace Umbraco.Web.Models.Trees
{
    public class MenuItem
    {
        public MenuItem()
        {
            AdditionalData = new Dictionary<string, object>();
        }

        public MenuItem(string alias, string name) : this()
        {
            Alias = alias;
            Name = name;
        }

        public string Alias { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public bool SeperatorBefore { get; set; }
        public Dictionary<string, object> AdditionalData { get; private set; }

        public void LaunchDialogView(string view, string dialogTitle)
        {
            AdditionalData["dialogTitle"] = dialogTitle;
            AdditionalData["actionView"] = view;
        }
    }

    public class MenuItemCollection
    {
        public MenuItemCollection()
        {
            Items = new List<MenuItem>();
        }

        public List<MenuItem> Items { get; private set; }
    }
}

namespace Umbraco.Web.Trees
{
    public class MenuRenderingEventArgs : System.EventArgs
    {
        public MenuRenderingEventArgs(string nodeId, MenuItemCollection menu, FormDataCollection queryStrings)
        {
            NodeId = nodeId;
            Menu = menu;
            QueryStrings = queryStrings;
        }

        public string NodeId { get; private set; }
        public MenuItemCollection Menu { get; private set; }
        public FormDataCollection QueryStrings { get; private set; }
    }

    public abstract class TreeControllerBase : UmbracoAuthorizedApiController
    {
        public static event TypedEventHandler<TreeControllerBase, MenuRenderingEventArgs> MenuRendering;

        public abstract string TreeAlias { get; }

        protected abstract MenuItemCollection GetMenuForNode(string id);

        [HttpGet]
        public MenuItemCollection GetMenu(string id)
        {
            var queryStrings = new FormDataCollection(Request.RequestUri);
            var menu = GetMenuForNode(id);
            MenuRendering?.Invoke(this, new MenuRenderingEventArgs(id, menu, queryStrings));
            return menu;
        }
    }

    /// <summary>
    /// The menu of any tree, named by the query string treeAlias (content, media, blueprints,
    /// documentTypes, …): umbraco/backoffice/api/ApplicationTree/GetMenu?treeAlias=content&amp;id=-1.
    /// </summary>
    public class ApplicationTreeController : TreeControllerBase
    {
        public override string TreeAlias
        {
            get
            {
                var alias = new FormDataCollection(Request.RequestUri).Get("treeAlias");
                return alias ?? string.Empty;
            }
        }

        /// <summary>
        /// The menu here is a fixed list picked only by tree alias and whether id is "-1". In
        /// Umbraco, each tree builds its own menu for the node and the user's permissions.
        /// </summary>
        protected override MenuItemCollection GetMenuForNode(string id)
        {
            var menu = new MenuItemCollection();
            menu.Items.Add(new MenuItem("create", "Create"));
            if (TreeAlias == "documentTypes")
            {
                menu.Items.Add(new MenuItem("importDocumentType", "Import Document Type"));
                menu.Items.Add(new MenuItem("exportDocumentType", "Export Document Type"));
            }
            if (id != "-1")
                menu.Items.Add(new MenuItem("delete", "Delete"));
            menu.Items.Add(new MenuItem("refreshNode", "Reload"));
            return menu;
        }
    }
}
