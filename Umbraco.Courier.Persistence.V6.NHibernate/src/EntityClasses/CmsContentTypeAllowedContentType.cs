/*
 * An entity for one allowed-child pairing: Id holds the parent content type's node id, AllowedId
 * holds the allowed type, and SortOrder places the pairing among its siblings.
 */
namespace Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses
{
    /// <summary>
    /// A content type allowed below another; Id is the parent content type's node id.
    /// </summary>
    public class CmsContentTypeAllowedContentType
    {
        private int _id;
        private int _allowedId;
        private int _sortOrder;

        public CmsContentTypeAllowedContentType()
        {
        }

        /// <summary>
        /// Compares Id only, so two pairings under one parent are equal and hash alike: Id 1050
        /// with AllowedId 1060 matches Id 1050 with AllowedId 1070.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            var toCompare = obj as CmsContentTypeAllowedContentType;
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

        public virtual int AllowedId
        {
            get { return _allowedId; }
            set { _allowedId = value; }
        }

        public virtual int SortOrder
        {
            get { return _sortOrder; }
            set { _sortOrder = value; }
        }
    }
}
