/*
 * An NHibernate entity for one cmsContentType row, mapped by CmsContentTypeMap. Alias, icon,
 * thumbnail, description and two flags live here, while the name and unique id are read through
 * the referenced UmbracoNode.
 */
namespace Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses
{
    /// <summary>
    /// The type data of a document, media or member type node.
    /// </summary>
    public class CmsContentType
    {
        private int _id;
        private UmbracoNode _umbracoNode;
        private string _alias;
        private string _icon;
        private string _thumbnail;
        private string _description;
        private bool _isContainer;
        private bool _allowAtRoot;

        public CmsContentType()
        {
        }

        /// <summary>
        /// Identity is the Id alone, so two unsaved instances, both with Id 0, are equal. The
        /// as-cast also accepts subclasses such as NHibernate proxies of this class, so a proxy and
        /// a loaded instance with the same Id match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            var toCompare = obj as CmsContentType;
            return toCompare != null && Id == toCompare.Id;
        }

        /// <summary>
        /// Only the Id is hashed, and the database assigns it on insert, so an instance added to a
        /// hash set before saving is no longer found there once it is saved.
        /// </summary>
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public virtual int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public virtual UmbracoNode UmbracoNode
        {
            get { return _umbracoNode; }
            set { _umbracoNode = value; }
        }

        public virtual string Alias
        {
            get { return _alias; }
            set { _alias = value; }
        }

        public virtual string Icon
        {
            get { return _icon; }
            set { _icon = value; }
        }

        public virtual string Thumbnail
        {
            get { return _thumbnail; }
            set { _thumbnail = value; }
        }

        public virtual string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public virtual bool IsContainer
        {
            get { return _isContainer; }
            set { _isContainer = value; }
        }

        public virtual bool AllowAtRoot
        {
            get { return _allowAtRoot; }
            set { _allowAtRoot = value; }
        }

    }
}
