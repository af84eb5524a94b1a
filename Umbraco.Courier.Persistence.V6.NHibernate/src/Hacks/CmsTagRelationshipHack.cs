/*
 * Holds a node id and tag id pair as an entity, with equality by reference and the default hash
 * code.
 */
using System;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Hacks
{

    public class CmsTagRelationshipHack
    {
        #region Fields
        
        private Int32 _nodeId;
        private Int32 _tagId;
        #endregion

        #region Constructors

        public CmsTagRelationshipHack() { }

        #endregion

        #region Methods

        /// <summary>
        /// Because equality is by reference, two objects holding the same NodeId and TagId compare
        /// unequal, and a HashSet keeps both of them.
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
        #endregion

        #region Properties

        public virtual Int32 NodeId
        {
            get
            {
                return this._nodeId;
            }
            set
            {
                this._nodeId = value;
            }
        }

        public virtual Int32 TagId
        {
            get
            {
                return this._tagId;
            }
            set
            {
                this._tagId = value;
            }
        }
        #endregion
    }
}
