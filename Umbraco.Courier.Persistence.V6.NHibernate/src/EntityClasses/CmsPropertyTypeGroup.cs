/*
 * An entity for one cmsPropertyTypeGroup row: a group named by Text, with a Sortorder, tied to its
 * content type by the plain int ContenttypeNodeId.
 */
namespace Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses
{
    /// <summary>
    /// A tab of a content type.
    /// </summary>
    public class CmsPropertyTypeGroup
    {
        private int _id;
        private int _contenttypeNodeId;
        private string _text;
        private int _sortorder;

        public CmsPropertyTypeGroup()
        {
        }

        /// <summary>
        /// Compares Id only, so groups of different content types that share Text and Sortorder
        /// stay distinct, since their Ids differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            var toCompare = obj as CmsPropertyTypeGroup;
            return toCompare != null && Id == toCompare.Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public virtual int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public virtual int ContenttypeNodeId
        {
            get { return _contenttypeNodeId; }
            set { _contenttypeNodeId = value; }
        }

        public virtual string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        public virtual int Sortorder
        {
            get { return _sortorder; }
            set { _sortorder = value; }
        }
    }
}
