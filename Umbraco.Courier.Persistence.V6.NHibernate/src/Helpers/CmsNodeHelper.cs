/*
 * Creates, finds and repositions UmbracoNode rows through an NHibernate session supplied by the
 * caller. Create makes an unsaved node under the root. SaveAndSetPath saves a new node to get its
 * id, then derives Path and Level from the parent. TryUpdateParentNode chooses a parent and
 * re-derives the path. The GetNode overloads look nodes up by unique id, id, text or
 * ItemIdentifier, some also filtered by object type.
 */
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Helpers;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;
using System;
using Umbraco.Courier.Persistence.V6.NHibernate.Hacks;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Helpers
{
    public class CmsNodeHelper
    {
        /// <summary>
        /// Creates a new UmbracoNode instance.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="uniqueId">The unique id.</param>
        /// <param name="nodeObjectType">Type of the node object.</param>
        /// <returns></returns>
        public static UmbracoNode Create(string name, Guid uniqueId, Guid nodeObjectType, ISession session)
        {
            // Load gives proxies for user 0 and node -1 without reading them. The node starts
            // under the root with path "-1" and level 1, is not saved here, and gains its own id
            // in the path only through SaveAndSetPath.
            return new UmbracoNode
            {
                UniqueId = uniqueId,
                Text = name,
                CreateDate = DateTime.Now,
                NodeObjectType = nodeObjectType,
                User = session.Load<UmbracoUser>(0),
                SortOrder = 1, //default value
                Path = "-1", //default
                Level = 1, //default
                ParentUmbracoNode = session.Load<UmbracoNode>(-1),

            };
        }

        /// <summary>
        /// Saves and sets the path.
        /// Only works for umbracoNode class
        /// </summary>
        /// <param name="node">The entity.</param>
        /// <param name="session">The session.</param>
        /// <returns></returns>
        public static UmbracoNode SaveAndSetPath(UmbracoNode node, ISession session)
        {
            // A node whose Id is not yet positive is saved first, because the path must end with
            // the id that the save assigns.
            if (node.Id <= 0)
            {
                session.Save(node);
            }
            Logging._Debug("Saving new path... xx");
            // ParentUmbracoNode must be set. For example, parent path "-1,1050" and node id 1061
            // give "-1,1050,1061", at one level below the parent. A parent id of 0, or one below
            // -1, leaves Path and Level unchanged.
            if (node.ParentUmbracoNode.Id > 0)
            {
                var parentPath = node.ParentUmbracoNode.Path;
                parentPath += "," + node.Id;
                Logging._Debug("New path: " + parentPath);
                node.Path = parentPath;

                node.Level = (short)(node.ParentUmbracoNode.Level + 1);

            }
            else if (node.ParentUmbracoNode.Id == -1)
            {
                node.Path = "-1," + node.Id;
                node.Level = 1;
            }

            return node;
        }

        public static UmbracoNode GetNode(Guid uniqueId, ISession session)
        {
            var node = session.CreateCriteria<UmbracoNode>()
               .Add(Restrictions.Eq("UniqueId", uniqueId)).List<UmbracoNode>().FirstOrDefault();
            if (node != null)
            {
                // The criteria result is passed through session.Get by its id. If Get yields null,
                // the criteria result itself is returned.
                var retNode = session.Get<UmbracoNode>(node.Id);
                if (retNode != null)
                    return retNode;
            }

            return node;
        }

        public static UmbracoNode GetNode(Guid uniqueId, Guid nodeObjectType, ISession session)
        {
            var node = session.CreateCriteria<UmbracoNode>()
              .Add(Restrictions.Eq("UniqueId", uniqueId)).Add(Restrictions.Eq("NodeObjectType", nodeObjectType)).List<UmbracoNode>().FirstOrDefault();
            if (node != null)
            {
                var retNode = session.Get<UmbracoNode>(node.Id);
                if (retNode != null)
                {
                    // A node that is found but has another object type gives null instead of
                    // falling back to the criteria result.
                    if (retNode.NodeObjectType.Value == nodeObjectType)
                        return retNode;
                    else
                        return null;
                }
                    
            }
                  
            return node;
        }

        public static UmbracoNode GetNode(int id, Guid nodeObjectType, ISession session)
        {
            var node = session.Get<UmbracoNode>(id);
                
            
            // A node found by id but of another type gives null. The criteria query on both id and
            // type runs only when Get finds nothing.
            if (node != null)
            {
                if(node.NodeObjectType.Value == nodeObjectType)
                    return node;
                else
                    return null;
            }
                    
            else
            {
                var retNode = session.CreateCriteria<UmbracoNode>()
              .Add(Restrictions.Eq("Id", id)).Add(Restrictions.Eq("NodeObjectType", nodeObjectType)).List<UmbracoNode>().FirstOrDefault();
                return retNode;
            }


            
        }

        public static UmbracoNode GetNode(int id, ISession session)
        {
            var node = session.Get<UmbracoNode>(id);
            return node;
        }

        public static UmbracoNode GetNode(ItemIdentifier itemId, ISession session)
        {
            Guid guid;
            // An identifier whose Id does not parse as a Guid gives null rather than an exception.
            if (Guid.TryParse(itemId.Id, out guid))
            {
                return CmsNodeHelper.GetNode(guid, session);
            }
            return null;
        }

        public static UmbracoNode GetNode(string text, Guid nodeObjectType, ISession session)
        {
            // When several nodes share the text and type, the first one returned is taken, and the
            // query sets no order.
            var node = session.CreateCriteria<UmbracoNode>()
                .Add(Restrictions.Eq("Text", text)).Add(Restrictions.Eq("NodeObjectType", nodeObjectType)).List<UmbracoNode>().FirstOrDefault();

            return node;
        }

        public static UmbracoNode TryUpdateParentNode(UmbracoNode node, Guid parentUniqueId, ISession session)
        {

            // A parent that can't be found by unique id, including Guid.Empty, falls back to a
            // proxy for root node -1. The node then gets level 1 and path "-1," followed by its
            // id.
            node.ParentUmbracoNode = GetNode(parentUniqueId, session) ?? session.Load<UmbracoNode>(-1);

            SaveAndSetPath(node, session);
            session.SaveOrUpdate(node);
            return node;
        }

        /// <summary>
        /// The nodes of a type directly below a parent, by sort order; Guid.Empty is the root.
        /// </summary>
        public static List<UmbracoNode> GetNodeChildren(Guid parentUniqueId, Guid nodeObjectType, ISession session)
        {
            var parentId = -1;
            // Guid.Empty stands for the root, id -1. An unknown parent gives an empty list, not
            // the root's children.
            if (parentUniqueId != Guid.Empty)
            {
                var parent = GetNode(parentUniqueId, session);
                if (parent == null)
                    return new List<UmbracoNode>();
                parentId = parent.Id;
            }
            return session.CreateCriteria<UmbracoNode>()
                .Add(Restrictions.Eq("ParentUmbracoNode.Id", parentId))
                .Add(Restrictions.Eq("NodeObjectType", nodeObjectType))
                .AddOrder(Order.Asc("SortOrder"))
                .List<UmbracoNode>().ToList();
        }

        public static Int32 GetNodeId(Guid uniqueId, ISession session)
        {
            // Raw SQL reads the id column for the given unique id straight from the umbracoNode
            // table.
            return session.CreateSQLQuery("SELECT id from umbracoNode WHERE uniqueid = :uniqueid").SetGuid("uniqueid", uniqueId).UniqueResult<Int32>();
        }
    }
}
