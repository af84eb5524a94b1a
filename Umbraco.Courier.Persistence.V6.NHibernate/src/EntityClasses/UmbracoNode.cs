/*
 * An entity for one umbracoNode row, mapped by UmbracoNodeMap. Type and data type entities
 * reference it for their name (Text), UniqueId and place in the tree. The tree is held both ways:
 * ParentUmbracoNode is the reference that writes parentID, and ChildUmbracoNodes is an inverse
 * collection loaded from the same column, so only the parent reference changes the stored tree.
 * NodeObjectType, together with UniqueId, is what the persisters use to find a node.
 */
namespace Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A node of the umbracoNode table: every document, media item, type and data type has one.
    /// </summary>
    public class UmbracoNode
    {
        private int _id;
        /// <summary>
        /// Nullable: ContentTypePersisterBase reads UniqueId.Value, which throws when a node has
        /// none.
        /// </summary>
        private Guid? _uniqueId;
        private string _text;
        private DateTime? _createDate;
        private Guid? _nodeObjectType;
        private UmbracoUser _user;
        private int _sortOrder;
        private string _path;
        private short _level;
        private UmbracoNode _parentUmbracoNode;
        private bool _trashed;
        private IList<UmbracoNode> _childUmbracoNodes;

        public UmbracoNode()
        {
            // Starts empty so children can be added to a new node without a null check; NHibernate
            // may replace the list when it loads a node.
            _childUmbracoNodes = new List<UmbracoNode>();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            var toCompare = obj as UmbracoNode;
            return toCompare != null && Id == toCompare.Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        /// <summary>
        /// Properties are virtual so NHibernate can build lazy-loading proxies, as for
        /// ParentUmbracoNode and User.
        /// </summary>
        public virtual int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public virtual Guid? UniqueId
        {
            get { return _uniqueId; }
            set { _uniqueId = value; }
        }

        public virtual string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        public virtual DateTime? CreateDate
        {
            get { return _createDate; }
            set { _createDate = value; }
        }

        public virtual Guid? NodeObjectType
        {
            get { return _nodeObjectType; }
            set { _nodeObjectType = value; }
        }

        public virtual UmbracoUser User
        {
            get { return _user; }
            set { _user = value; }
        }

        public virtual int SortOrder
        {
            get { return _sortOrder; }
            set { _sortOrder = value; }
        }

        public virtual string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        public virtual short Level
        {
            get { return _level; }
            set { _level = value; }
        }

        public virtual UmbracoNode ParentUmbracoNode
        {
            get { return _parentUmbracoNode; }
            set { _parentUmbracoNode = value; }
        }

        public virtual bool Trashed
        {
            get { return _trashed; }
            set { _trashed = value; }
        }

        public virtual IList<UmbracoNode> ChildUmbracoNodes
        {
            get { return _childUmbracoNodes; }
            set { _childUmbracoNodes = value; }
        }
    }
}
