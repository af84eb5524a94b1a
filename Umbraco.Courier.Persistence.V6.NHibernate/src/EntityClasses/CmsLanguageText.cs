/*
 * An entity for one cmsLanguageText row: a text Value for the language whose id is LanguageId.
 * LanguageId and UniqueId are kept as plain keys rather than entity references, so nothing else is
 * loaded with a row.
 */
namespace Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses
{
    using System;

    /// <summary>
    /// The translation of a dictionary item into a language.
    /// </summary>
    public class CmsLanguageText
    {
        private int _id;
        private int _languageId;
        private Guid _uniqueId;
        private string _value;

        public CmsLanguageText()
        {
        }

        /// <summary>
        /// Rows compare by their pk Id alone, so two texts with the same LanguageId and UniqueId
        /// but different Ids are not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            var toCompare = obj as CmsLanguageText;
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

        public virtual int LanguageId
        {
            get { return _languageId; }
            set { _languageId = value; }
        }

        public virtual Guid UniqueId
        {
            get { return _uniqueId; }
            set { _uniqueId = value; }
        }

        public virtual string Value
        {
            get { return _value; }
            set { _value = value; }
        }
    }
}
