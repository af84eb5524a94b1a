/*
 * Represents a user type with an alias, a name, a default permission string and the set of users
 * that belong to it. Equality and hashing rest only on a read-only short Id, which starts at 0.
 */
namespace Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses
{
    using System.Collections.Generic;
    using Iesi.Collections.Generic;

    public class UmbracoUserType
    {

        private ISet<UmbracoUser> _umbracoUsers;
        private short _id;
        private string _userTypeAlias;
        private string _userTypeDefaultPermissions;
        private string _userTypeName;

        public UmbracoUserType()
        {
            // Starting with an empty set means UmbracoUsers is not null on a new instance. Id
            // stays 0 until _id is assigned by something outside this class.
            _umbracoUsers = new HashSet<UmbracoUser>();
            _id = 0;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            // Two user types are equal when their Ids match, so any instances still holding Id 0
            // all compare equal to each other.
            var toCompare = obj as UmbracoUserType;
            return toCompare != null && Id == toCompare.Id;
        }

        public override int GetHashCode()
        {
            // Hashes Id alone, as Equals compares Id alone.
            return Id.GetHashCode();
        }

        /// <summary>
        /// This property has no setter here; _id is its only source.
        /// </summary>
        public virtual short Id
        {
            get { return _id; }
        }

        public virtual string UserTypeAlias
        {
            get { return _userTypeAlias; }
            set { _userTypeAlias = value; }
        }

        public virtual string UserTypeDefaultPermissions
        {
            get { return _userTypeDefaultPermissions; }
            set { _userTypeDefaultPermissions = value; }
        }

        public virtual string UserTypeName
        {
            get { return _userTypeName; }
            set { _userTypeName = value; }
        }

        public virtual ISet<UmbracoUser> UmbracoUsers
        {
            get { return _umbracoUsers; }
            set { _umbracoUsers = value; }
        }
    }
}
