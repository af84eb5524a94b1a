/*
 * An entity for one cmsDataType row, mapped by CmsDataTypeMap. ControlId is stored in the
 * propertyEditorAlias column, and the referenced UmbracoNode carries the name and unique id.
 */
namespace Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses
{
    /// <summary>
    /// The data type stored for a data type node.
    /// </summary>
    public class CmsDataType
    {
        private int _id;
        /// <summary>
        /// Saving this entity also saves or updates the node, because CmsDataTypeMap cascades
        /// SaveUpdate on this reference.
        /// </summary>
        private UmbracoNode _umbracoNode;
        private string _controlId;
        private string _dbType;

        public CmsDataType()
        {
        }

        /// <summary>
        /// Equal when Ids match; unsaved instances all have Id 0 and so equal one another.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            var toCompare = obj as CmsDataType;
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

        public virtual UmbracoNode UmbracoNode
        {
            get { return _umbracoNode; }
            set { _umbracoNode = value; }
        }

        public virtual string ControlId
        {
            get { return _controlId; }
            set { _controlId = value; }
        }

        public virtual string DbType
        {
            get { return _dbType; }
            set { _dbType = value; }
        }
    }
}
