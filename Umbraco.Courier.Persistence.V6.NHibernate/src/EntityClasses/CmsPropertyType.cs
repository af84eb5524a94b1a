/*
 * An entity for one cmsPropertyType row, mapped by CmsPropertyTypeMap. It ties a property's alias,
 * name, order and mandatory flag to its content type and data type by plain int ids.
 * ContentTypeHelper.GetPropertyTypes returns these rows for a content type; MemberTypeHelper
 * rewrites their UniqueId, and the persisters copy them into ContentTypeProperty items.
 */
namespace Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses
{
    using System;

    /// <summary>
    /// A property of a content type.
    /// </summary>
    public class CmsPropertyType
    {
        private int _id;
        private int _dataTypeId;
        private int _contentTypeId;
        /// <summary>
        /// Nullable, so a property without a group stores NULL in propertyTypeGroupId; the content
        /// type and data type ids are plain ints and are always written.
        /// </summary>
        private int? _propertyTypeGroupId;
        private string _alias;
        private string _name;
        private int _sortOrder;
        private bool _mandatory;
        private string _description;
        /// <summary>
        /// A new instance holds Guid.Empty until a value is set;
        /// MemberTypeHelper.UpdatePropertyTypeUniqueId overwrites it on a loaded row and flushes.
        /// </summary>
        private Guid _uniqueId;

        public CmsPropertyType()
        {
        }

        /// <summary>
        /// Equal only when Ids match, so two unsaved property types with Id 0 count as the same.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            var toCompare = obj as CmsPropertyType;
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

        public virtual int DataTypeId
        {
            get { return _dataTypeId; }
            set { _dataTypeId = value; }
        }

        public virtual int ContentTypeId
        {
            get { return _contentTypeId; }
            set { _contentTypeId = value; }
        }

        public virtual int? PropertyTypeGroupId
        {
            get { return _propertyTypeGroupId; }
            set { _propertyTypeGroupId = value; }
        }

        public virtual string Alias
        {
            get { return _alias; }
            set { _alias = value; }
        }

        public virtual string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public virtual int SortOrder
        {
            get { return _sortOrder; }
            set { _sortOrder = value; }
        }

        public virtual bool Mandatory
        {
            get { return _mandatory; }
            set { _mandatory = value; }
        }

        public virtual string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public virtual Guid UniqueId
        {
            get { return _uniqueId; }
            set { _uniqueId = value; }
        }
    }
}
