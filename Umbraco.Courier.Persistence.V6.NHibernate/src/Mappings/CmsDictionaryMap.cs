/*
 * Maps CmsDictionary to cmsDictionary.
 */
using FluentNHibernate.Mapping;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Mappings
{
    /// <summary>
    /// Mapping for CmsDictionary on the table cmsDictionary.
    /// </summary>
    public class CmsDictionaryMap : ClassMap<CmsDictionary>
    {
        #region Constructors

        public CmsDictionaryMap()
        {
            Table("cmsDictionary");
            // Assigned means NHibernate generates no id, so callers must set Id before saving.
            Id(x => x.Id).Column("id").GeneratedBy.Assigned();
            // The backticks make NHibernate quote the column name in the dialect's own quoting,
            // which is needed because key is a reserved word in SQL.
            Map(x => x.Key).Column("`key`");
            Map(x => x.Parent).Column("parent");
        }

        #endregion
    }
}
