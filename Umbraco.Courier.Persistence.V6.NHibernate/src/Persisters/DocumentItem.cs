/*
 * Lists documents for the item tree through the shared NHibernate session. A null identifier gives
 * the root documents, found as children of Guid.Empty. Otherwise it gives the children of the
 * document whose unique id is given. Each node becomes a SystemItem keyed by its unique id.
 */
using System;
using System.Collections.Generic;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Persisters
{
	using Umbraco.Courier.Core;
	using Umbraco.Courier.ItemProviders;
	using Umbraco.Courier.Persistence.V6.NHibernate.Helpers;
	using EntityClasses;
	using Courier.Core.Diagnostics;
	using NHibernate;
	using ItemList = System.Collections.Generic.List<Courier.ItemProviders.ContentItem>;

	[ItemCrud(typeof(Document), typeof(NHibernateProvider))]
	public class DocumentItem : ItemCrud
	{
		public override List<SystemItem> AvailableItems<T>(ItemIdentifier itemId)
		{
			var session = NHibernateProvider.GetCurrentSession();
			Guid id;
			List<UmbracoNode> contentList = new List<UmbracoNode>();
			if (itemId != null)
			{
				// An id that is not a Guid leaves contentList empty, so the result is an empty
				// list, not an error.
				if (Guid.TryParse(itemId.Id, out id))
				{
					contentList = Helpers.CmsNodeHelper.GetNodeChildren(id, NodeObjectTypes.Document, session);
				}
			}
			else
			{
				contentList = CmsNodeHelper.GetNodeChildren(Guid.Empty, NodeObjectTypes.Document, session);
			}
			List<SystemItem> treeItems = new List<SystemItem>();
			foreach (UmbracoNode cont in contentList)
			{
				// Nodes without a unique id are skipped because the item identifier is built from
				// it.
				if (cont.UniqueId != null)
				{
					SystemItem litem = new SystemItem();
					litem.Name = cont.Text;
					litem.ItemId = new ItemIdentifier(cont.UniqueId.ToString(), ProviderIDCollection.documentItemProviderGuid);
					litem.Description = "Document";
					litem.SortOrder = cont.SortOrder;
					litem.Icon = "settingDataType.gif";
					litem.HasChildren = cont.ChildUmbracoNodes.Count > 0;
					treeItems.Add(litem);
				}
			}

			return treeItems;
		}
	}
}
