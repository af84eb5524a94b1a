/*
 * Looks up a content type through its node's unique id and node object type. It then either copies
 * the type and its property types into a Courier item or rewrites the node's unique id. Each
 * subclass fixes the node object type in its constructor, so MemberTypeItem and MediaTypeItem
 * share the lookup in Get but find only nodes of their own kind.
 */
using System;
using System.Linq;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Persisters
{
	using Umbraco.Courier.Core;
	using Umbraco.Courier.ItemProviders;
	using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;
	using Umbraco.Courier.Persistence.V6.NHibernate.Helpers;

	/// <summary>
	/// Reads a content type of one node object type from the database and changes its unique id.
	/// </summary>
	public abstract class ContentTypePersisterBase<T> : ItemCrud where T : ContentTypeBase, new()
	{
		private readonly Guid m_nodeObjectType;

		protected ContentTypePersisterBase(Guid nodeObjectType)
		{
			m_nodeObjectType = nodeObjectType;
		}

		/// <summary>
		/// The content type whose node has the item's id as unique id; null when there is none.
		/// </summary>
		public override TItem RetrieveItem<TItem>(ItemIdentifier itemId)
		{
			var session = NHibernateProvider.GetCurrentSession();
			var contentType = Get(itemId, session);
			if (contentType == null)
			{
				return null;
			}

			// UniqueId.Value throws when the node has no unique id, so a type that is found must
			// have one.
			var item = new T
			{
				ItemId = itemId,
				Name = contentType.UmbracoNode.Text,
				UniqueId = contentType.UmbracoNode.UniqueId.Value,
				Alias = contentType.Alias,
				Icon = contentType.Icon,
				Thumbnail = contentType.Thumbnail,
				Description = contentType.Description,
				AllowAtRoot = contentType.AllowAtRoot,
				IsContainer = contentType.IsContainer
			};
			item.Properties = ContentTypeHelper.GetPropertyTypes(contentType, session).Select(x => new ContentTypeProperty
			{
				UniqueId = x.UniqueId,
				Alias = x.Alias,
				Name = x.Name,
				Description = x.Description,
				SortOrder = x.SortOrder,
				Mandatory = x.Mandatory
			}).ToList();
			// The as-cast yields null when TItem is not compatible with T.
			return item as TItem;
		}

		public void ChangeUniqueId(ItemIdentifier itemId, Guid uniqueId)
		{
			var session = NHibernateProvider.GetCurrentSession();
			var contentType = Get(itemId, session);
			if (contentType == null)
			{
				return;
			}

			contentType.UmbracoNode.UniqueId = uniqueId;
			session.Update(contentType.UmbracoNode);
			// Flush sends the update at once; an id that does not parse, or that matches no node,
			// leaves the database untouched.
			session.Flush();
		}

		private CmsContentType Get(ItemIdentifier itemId, global::NHibernate.ISession session)
		{
			Guid uniqueId;
			// Guid.TryParse accepts the usual formats, with or without hyphens or braces; any
			// other id ends the lookup with null.
			if (!Guid.TryParse(itemId.Id, out uniqueId))
			{
				return null;
			}

			var node = CmsNodeHelper.GetNode(uniqueId, m_nodeObjectType, session);
			return node == null ? null : MediatypeHelper.Get(node.Id, session);
		}
	}

	[ItemCrud(typeof(MemberType), typeof(NHibernateProvider))]
	public class MemberTypeItem : ContentTypePersisterBase<MemberType>
	{
		public MemberTypeItem()
			: base(NodeObjectTypes.MemberType)
		{
		}
	}

	[ItemCrud(typeof(MediaType), typeof(NHibernateProvider))]
	public class MediaTypeItem : ContentTypePersisterBase<MediaType>
	{
		public MediaTypeItem()
			: base(NodeObjectTypes.MediaType)
		{
		}
	}
}
