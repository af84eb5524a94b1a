/*
 * Holds one user's permission string on one node as an entity with three settable references,
 * compared by object identity.
 */
namespace Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses
{

    public class UmbracoUser2NodePermission
    {

        private UmbracoNode _umbracoNode;
        private UmbracoUser _umbracoUser;
        private string _permission;

        public UmbracoUser2NodePermission() { }

        /// <summary>
        /// Equality is by reference only, matching the default hash code below, so two instances
        /// with the same user, node and permission are still unequal and a HashSet keeps both.
        /// </summary>
        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj);
        }

        public override int GetHashCode()
        {
            var result = base.GetHashCode();
            return result;
        }

        public virtual string Permission
        {
            get { return _permission; }
            set { _permission = value; }
        }

        public virtual UmbracoNode UmbracoNode
        {
            get { return _umbracoNode; }
            set { _umbracoNode = value; }
        }

        public virtual UmbracoUser UmbracoUser
        {
            get { return _umbracoUser; }
            set { _umbracoUser = value; }
        }
    }
}
