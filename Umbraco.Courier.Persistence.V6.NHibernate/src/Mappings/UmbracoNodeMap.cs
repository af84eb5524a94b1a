/*
 * Maps UmbracoNode to umbracoNode, including its user and its place in the node tree.
 */
using FluentNHibernate.Mapping;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Mappings
{
    /// <summary>
    /// Mapping for UmbracoNode on the table umbracoNode.
    /// </summary>
    public class UmbracoNodeMap : ClassMap<UmbracoNode>
    {
        #region Constructors

        public UmbracoNodeMap()
        {
            Table("umbracoNode");
            Id(x => x.Id).Column("id").GeneratedBy.Identity();
            Map(x => x.UniqueId).Column("uniqueID");
            Map(x => x.Text).Column("text");
            Map(x => x.CreateDate).Column("createDate");
            Map(x => x.NodeObjectType).Column("nodeObjectType");
            References(x => x.User).Column("nodeUser");
            Map(x => x.SortOrder).Column("sortOrder");
            Map(x => x.Path).Column("path");
            Map(x => x.Level).Column("level");
            // parentID is mapped twice, here and as the children's key below. Inverse on the
            // collection leaves writing it to this reference, so setting ParentUmbracoNode moves a
            // node, while adding to ChildUmbracoNodes does not.
            References(x => x.ParentUmbracoNode).Column("parentID");
            Map(x => x.Trashed).Column("trashed");
            HasMany(x => x.ChildUmbracoNodes).KeyColumn("parentID").Inverse();
        }

        #endregion
    }
}
