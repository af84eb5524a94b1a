/*
 * Declares a Fluent NHibernate map for CmsPreviewXml with no table, id or column mappings.
 */
using FluentNHibernate.Mapping;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Mappings
{
    public class CmsPreviewXmlMap : ClassMap<CmsPreviewXml>
    {
        #region Constructors
        #endregion
    }
}
