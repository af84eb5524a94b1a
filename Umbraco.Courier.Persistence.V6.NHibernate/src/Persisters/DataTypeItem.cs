/*
 * Writes a DataType into the database through the shared NHibernate session, and lists the data
 * types that can be picked. PersistItem updates the record found by the item's UniqueID or creates
 * one. It then makes the stored prevalues match the source, matched by value: it adds missing
 * ones, copies changed sort orders and deletes extras. AvailableItems returns one leaf entry per
 * data type and nothing when asked for children.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Persisters
{
	using Umbraco.Courier.Core;
	using Umbraco.Courier.Core.Diagnostics;
	using Umbraco.Courier.ItemProviders;
	using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;
	using Umbraco.Courier.Persistence.V6.NHibernate.Helpers;

	[ItemCrud(typeof(DataType), typeof(NHibernateProvider))]
	public class DataTypeItem : ItemCrud
	{
		public override T PersistItem<T>(T item)
		{
			DataType datatype = item as DataType;
			var session = NHibernateProvider.GetCurrentSession();
			// A null result means the data type is not in the target database yet, so the else
			// branch creates it.
			CmsDataType ndt = Helpers.DataTypeHelper.Get(datatype.UniqueID, session);
			if (ndt != null)
			{
				ndt.ControlId = datatype.DataEditorId;
				ndt.DbType = datatype.DataBaseDataType;

				ndt.UmbracoNode.Text = item.Name;
				session.SaveOrUpdate(ndt);
			}
			else
			{
				// Create the DataType..
				ndt = DataTypeHelper.Create(datatype, session);
				session.Save(ndt);
			}
			// Handle the prevalues..
			var pvalues = DataTypeHelper.GetPrevalues(ndt.UmbracoNode.Id, session);
			var sourcedtpvalues = datatype.Prevalues;

			// We need to make sure that all the prevalues are in there..
			foreach (var pvalue in sourcedtpvalues)
			{
				// Prevalues are matched on Value only, so the first stored prevalue with an equal
				// value is used. For example, source values a(1) and b(2) against stored a(3) and
				// c: a's sort order becomes 1, b is added and c is removed.
				var pvalueObj = pvalues.Where(x => x.Value == pvalue.Value).FirstOrDefault();
				if (pvalueObj == null)
				{
					var tmpV = new CmsDataTypePreValue();
					tmpV.Value = pvalue.Value;
					tmpV.DatatypeNodeId = ndt.UmbracoNode.Id;
					tmpV.Sortorder = pvalue.SortOrder;
					tmpV.Alias = pvalue.Alias;
					session.Save(tmpV);
				}
				else if (pvalueObj.Sortorder != pvalue.SortOrder)
				{
					pvalueObj.Sortorder = pvalue.SortOrder;
					session.Update(pvalueObj);
				}
			}
			// Now lets make sure the remote files doesn't have any un-wanted pvalues..
			pvalues = DataTypeHelper.GetPrevalues(ndt.UmbracoNode.Id, session);
			foreach (var pvalueObj in pvalues)
			{
				var pvalue = sourcedtpvalues.Where(x => x.Value == pvalueObj.Value).FirstOrDefault();
				if (pvalue == null)
				{
					session.Delete(pvalueObj);
				}
			}
			// Flags the shared provider whose session made these writes.
			NHibernate.NHibernateProvider.Instance().NeedsCommit = true;
			return item;
		}

		public override List<SystemItem> AvailableItems<T>(ItemIdentifier itemId)
		{
			// Data types are leaves, so a request for children gets an empty list.
			if (itemId != null)
			{
				// no childnodes to a literal item
				return new List<SystemItem>();
			}
			var session = NHibernateProvider.GetCurrentSession();
			var dataTypeList = CmsNodeHelper.GetNodeChildren(Guid.Empty, NodeObjectTypes.DataType, session);
			List<SystemItem> treeItems = new List<SystemItem>();
			foreach (EntityClasses.UmbracoNode dt in dataTypeList)
			{
				SystemItem litem = new SystemItem();
				litem.Name = dt.Text;
				litem.ItemId = new ItemIdentifier(dt.UniqueId.ToString(), ProviderIDCollection.dataTypeItemProviderGuid);
				litem.Description = "Datatype";
				litem.Icon = "settingDataType.gif";
				litem.HasChildren = false;
				treeItems.Add(litem);
			}

			return treeItems;
		}
	}
}
