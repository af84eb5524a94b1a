/*
 * An entity for one cmsDataTypePreValues row, mapped by CmsDataTypePreValueMap. It ties a value,
 * alias and sort order to a data type through the plain int DatatypeNodeId, not through an entity
 * reference, so loading one fetches no other entity.
 */
namespace Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses
{
    /// <summary>
    /// One prevalue of a data type.
    /// </summary>
    public class CmsDataTypePreValue
    {
        private int _id;
        private int _datatypeNodeId;
        private string _value;
        private int _sortorder;
        private string _alias;

        public CmsDataTypePreValue()
        {
        }

        /// <summary>
        /// Equality and hash use Id only, which the database sets on insert; until then every
        /// instance has Id 0.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            var toCompare = obj as CmsDataTypePreValue;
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

        public virtual int DatatypeNodeId
        {
            get { return _datatypeNodeId; }
            set { _datatypeNodeId = value; }
        }

        public virtual string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public virtual int Sortorder
        {
            get { return _sortorder; }
            set { _sortorder = value; }
        }

        public virtual string Alias
        {
            get { return _alias; }
            set { _alias = value; }
        }
    }
}
