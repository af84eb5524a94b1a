/*
 * An entity for one umbracoUser row with name, login and email, reached from UmbracoNode.User
 * through the nodeUser column.
 */
namespace Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses
{
    /// <summary>
    /// A backoffice user.
    /// </summary>
    public class UmbracoUser
    {
        private int _id;
        private string _userName;
        private string _userLogin;
        private string _userEmail;

        public UmbracoUser()
        {
        }

        /// <summary>
        /// Users compare by Id only, so two instances with the same login but different Ids are not
        /// equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            var toCompare = obj as UmbracoUser;
            return toCompare != null && Id == toCompare.Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        /// <summary>
        /// Assigned by the database on insert, per UmbracoUserMap; 0 until then.
        /// </summary>
        public virtual int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public virtual string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        public virtual string UserLogin
        {
            get { return _userLogin; }
            set { _userLogin = value; }
        }

        public virtual string UserEmail
        {
            get { return _userEmail; }
            set { _userEmail = value; }
        }
    }
}
