/*
 * Maps CmsLanguageText to cmsLanguageText. pk is a database identity, and LanguageId and UniqueId
 * are plain columns rather than references.
 */
using FluentNHibernate.Mapping;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Mappings
{
    /// <summary>
    /// Mapping for CmsLanguageText on the table cmsLanguageText.
    /// </summary>
    public class CmsLanguageTextMap : ClassMap<CmsLanguageText>
    {
        #region Constructors

        public CmsLanguageTextMap()
        {
            Table("cmsLanguageText");
            Id(x => x.Id).Column("pk").GeneratedBy.Identity();
            Map(x => x.LanguageId).Column("languageId");
            Map(x => x.UniqueId).Column("UniqueId");
            Map(x => x.Value).Column("value");
        }

        #endregion
    }
}
