/*
 * Maps UmbracoLanguage to umbracoLanguage, with an identity id held in a short.
 */
using FluentNHibernate.Mapping;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Mappings
{
    /// <summary>
    /// Mapping for UmbracoLanguage on the table umbracoLanguage.
    /// </summary>
    public class UmbracoLanguageMap : ClassMap<UmbracoLanguage>
    {
        #region Constructors

        public UmbracoLanguageMap()
        {
            Table("umbracoLanguage");
            Id(x => x.Id).Column("id").GeneratedBy.Identity();
            // The column is spelled languageISOCode, which differs from the property name only in
            // case.
            Map(x => x.LanguageIsocode).Column("languageISOCode");
            Map(x => x.LanguageCultureName).Column("languageCultureName");
        }

        #endregion
    }
}
