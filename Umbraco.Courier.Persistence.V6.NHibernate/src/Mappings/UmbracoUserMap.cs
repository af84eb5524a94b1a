/*
 * Maps UmbracoUser to umbracoUser with an identity id and the name, login and email columns;
 * UmbracoNodeMap reaches it through nodeUser.
 */
using FluentNHibernate.Mapping;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Mappings
{
    /// <summary>
    /// Mapping for UmbracoUser on the table umbracoUser.
    /// </summary>
    public class UmbracoUserMap : ClassMap<UmbracoUser>
    {
        #region Constructors

        public UmbracoUserMap()
        {
            Table("umbracoUser");
            Id(x => x.Id).Column("id").GeneratedBy.Identity();
            Map(x => x.UserName).Column("userName");
            Map(x => x.UserLogin).Column("userLogin");
            Map(x => x.UserEmail).Column("userEmail");
        }

        #endregion
    }
}
