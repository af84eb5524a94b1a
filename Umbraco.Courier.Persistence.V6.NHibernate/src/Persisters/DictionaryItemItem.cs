/*
 * Lists dictionary items for the item tree through the shared NHibernate session. With no
 * identifier it returns the top-most items. Otherwise it returns the children of the item whose
 * key is given.
 */
using System.Collections.Generic;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Persisters
{
	using Umbraco.Courier.Core;
	using Umbraco.Courier.ItemProviders;
	using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;
	using Courier.Core.Diagnostics;
	using Umbraco.Courier.Persistence.V6.NHibernate.Helpers;

	[ItemCrud(typeof(DictionaryItem), typeof(NHibernateProvider))]
	public class DictionaryItemItem : ItemCrud
	{
		public override List<SystemItem> AvailableItems<T>(ItemIdentifier itemId)
		{
			var list = new List<SystemItem>();
			List<CmsDictionary> items;
			var session = NHibernateProvider.GetCurrentSession();
			if (itemId != null)
			{
				// itemId.Id holds a dictionary key, the same value put into each ItemIdentifier
				// below.
				items = DictionaryHelper.GetChildItems(itemId.Id, session);
			}
			else
			{
				items = DictionaryHelper.GetTopMostItems(session);
			}
			foreach (var item in items)
			{
				SystemItem sysItem = new SystemItem();
				sysItem.Name = item.Key;
				sysItem.Description = "Dictionary item #" + item.Key;
				sysItem.Icon = "settingLanguage.gif";
				sysItem.ItemId = new ItemIdentifier(item.Key, ProviderIDCollection.dictionaryItemProviderGuid);
				// Runs one extra lookup for each item returned.
				sysItem.HasChildren = DictionaryHelper.HasChildren(item.Id, session);
				list.Add(sysItem);
			}
			return list;
		}
	}
}
