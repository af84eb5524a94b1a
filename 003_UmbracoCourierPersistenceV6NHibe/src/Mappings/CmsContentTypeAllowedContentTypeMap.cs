using FluentNHibernate.Mapping;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Mappings
{
    /// <summary>
    /// Mapping for CmsContentTypeAllowedContentType; it declares no columns.
    /// </summary>
    public class CmsContentTypeAllowedContentTypeMap : ClassMap<CmsContentTypeAllowedContentType>
    {
        #region Constructors
        #endregion
    }
}
