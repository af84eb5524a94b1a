/*
 * An entity for one umbracoLanguage row: an ISO code and culture name under an Id that the
 * database assigns on insert.
 */
namespace Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses
{
    /// <summary>
    /// A language of the site.
    /// </summary>
    public class UmbracoLanguage
    {
        private short _id;
        private string _languageIsocode;
        private string _languageCultureName;

        public UmbracoLanguage()
        {
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            var toCompare = obj as UmbracoLanguage;
            return toCompare != null && Id == toCompare.Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        /// <summary>
        /// Id is a short, so language ids above 32767 cannot be held; equality and hashing both use
        /// this short value.
        /// </summary>
        public virtual short Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public virtual string LanguageIsocode
        {
            get { return _languageIsocode; }
            set { _languageIsocode = value; }
        }

        public virtual string LanguageCultureName
        {
            get { return _languageCultureName; }
            set { _languageCultureName = value; }
        }
    }
}
