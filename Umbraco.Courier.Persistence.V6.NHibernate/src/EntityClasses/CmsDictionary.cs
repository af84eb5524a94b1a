namespace Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses
{
    using System;

    /// <summary>
    /// A dictionary item; Id is its unique id (the row's own key is the database's), Parent the unique id of its parent.
    /// </summary>
    public class CmsDictionary
    {
        private Guid _id;
        private string _key;
        private Guid _parent;

        public CmsDictionary()
        {
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            var toCompare = obj as CmsDictionary;
            return toCompare != null && Id == toCompare.Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }


        public virtual Guid Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public virtual string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        public virtual Guid Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }
    }
}
