using FluentNHibernate.Mapping;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Mappings
{
    /// <summary>
    /// Mapping for UmbracoUser2NodePermission; a row is a user's permission on a node.
    /// </summary>
    public class UmbracoUser2NodePermissionMap : ClassMap<UmbracoUser2NodePermission>
    {
        #region Constructors

        public UmbracoUser2NodePermissionMap()
        {
            Table("umbracoUser2NodePermission");
            CompositeId()
                .KeyReference(x => x.UmbracoUser, "userId")
                .KeyReference(x => x.UmbracoNode, "nodeId")
                .KeyProperty(x => x.Permission, "permission");
        }

        #endregion
    }
}
