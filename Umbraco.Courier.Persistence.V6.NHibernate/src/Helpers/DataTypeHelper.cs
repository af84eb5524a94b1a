/*
 * Maps Umbraco data type items onto NHibernate `CmsDataType` entities, and finds the runtime
 * `IDataType` implementation whose `Id` matches a GUID. `Create` reuses or creates the matching
 * node through `CmsNodeHelper`. `Get(Guid)` resolves the node id and hands off to `Get(int)`,
 * which reads through a static entity cache. `GetIDataType` fills a second static cache by
 * scanning every class found as an `IDataType`, trying a constructor-free instance first and a
 * normal construction second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using NHibernate;
using NHibernate.Criterion;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Helpers;
using Umbraco.Courier.ItemProviders;
using Umbraco.Courier.Persistence.V6.NHibernate.EntityClasses;
using umbraco.interfaces;

namespace Umbraco.Courier.Persistence.V6.NHibernate.Helpers
{
    /// <summary>
    /// Both caches are static Dictionary instances shared by all callers; each is locked while
    /// it is read and filled.
    /// </summary>
    public class DataTypeHelper
    {
        /// <summary>
        /// Keyed by umbraco node id; entries may come from an earlier session, so `Get(int)` merges
        /// them into the caller's session before returning.
        /// </summary>
        public static readonly Dictionary<int, CmsDataType> _dtList = new Dictionary<int, CmsDataType>();
        /// <summary>
        /// Keyed by data type GUID; a null value is stored for GUIDs no scanned type matched.
        /// </summary>
        private static readonly Dictionary<Guid, IDataType> _iDtList = new Dictionary<Guid, IDataType>(); 

        public static CmsDataType Create(DataType dataTypeItem, ISession session)
        {
            var dataType = new CmsDataType
                            {
                               ControlId = dataTypeItem.DataEditorId, 
                               DbType = dataTypeItem.DataBaseDataType
                           };

            // Reuses the node with the item's `UniqueID` if one exists, so the data type is linked
            // to it instead of a duplicate; the returned data type itself is not saved here.
            var node = CmsNodeHelper.GetNode(dataTypeItem.UniqueID, session);

            if (node == null)
            {
                node = CmsNodeHelper.Create(dataTypeItem.Name,
                                                        dataTypeItem.UniqueID,
                                                        NodeObjectTypes.DataType, session);
            }

            dataType.UmbracoNode = node;

            return dataType;
        }

        public static CmsDataType Get(Guid guid, ISession session)
        {
            var nodeId = CmsNodeHelper.GetNodeId(guid, session);

            // A node id of 0 means no node has that GUID.
            if (nodeId == 0)
                return null;

            return Get(nodeId, session);
        }

        public static CmsDataType Get(int id, ISession session)
        {
            lock (_dtList)
            {
                if (_dtList.ContainsKey(id))
                {
                    var dt = _dtList[id];
                    // `Merge` copies the cached entity's state onto an instance tracked by this
                    // session, so the returned object is usable in the current session.
                    return (CmsDataType)session.Merge((object)dt);
                }
                else
                {
                    var dataType =
                            session.CreateCriteria<CmsDataType>().Add(Restrictions.Eq("UmbracoNode.Id", id)).List<CmsDataType>().FirstOrDefault();
                    // Only found rows are cached, so an id with no data type is queried again on
                    // every call.
                    if (dataType != null)
                    {
                        _dtList.Add(id, dataType);
                    }
                    return dataType;
                }             
            }
        }

        public static IDataType GetIDataType(Guid guid)
        {
            try
            {
                lock (_iDtList)
                {
                    // On a miss the scan result is cached even when it is null.
                    if (!_iDtList.ContainsKey(guid))
                    {
                        var uncachedType = GetIDataTypeUnCached(guid);

                        _iDtList.Add(guid, uncachedType);

                        return uncachedType;
                    }

                    var cachedDataType = _iDtList[guid];

                    // A cached null falls through to return null without rescanning.
                    if (cachedDataType != null)
                        return cachedDataType;
                }
            }
            catch (Exception ex)
            {
                Logging._Debug(ex.ToString());
            }

            return null;
        }

        public static IList<CmsDataTypePreValue> GetPrevalues(int PK, ISession session)
		{
			IList<CmsDataTypePreValue> prevalues =
                session.CreateCriteria<CmsDataTypePreValue>()
				.Add(Restrictions.Eq("DatatypeNodeId", PK)).List<CmsDataTypePreValue>();
			return prevalues;
		}

        private static IDataType GetIDataTypeUnCached(Guid guid)
        {
            IDataType baseDataType = null;

            // `m_systemDataTypes` is a property that runs the type search again on each access, so
            // every uncached lookup rescans. The first type whose `Id` equals the GUID wins.
            foreach (Type t in m_systemDataTypes)
            {
                try
                {
                    // When the constructor-free attempt yields null, a normal instance is built.
                    // If that is also null, reading `Id` throws; the exception is logged and the
                    // loop moves on to the next type.
                    baseDataType = getUninitializedObject(t);

                    if (baseDataType == null)
                        baseDataType = getInitializedObject(t);

                    if (baseDataType.Id == guid)
                    {
                        return baseDataType;
                    }
                }
                catch (Exception ex)
                {
                    Logging._Debug(ex.ToString());
                }
            }

            return null;
        }

        private static IDataType getUninitializedObject(Type t)
        {
            IDataType baseDataType = null;
            try
            {
                // Creates the object without running any constructor, so `Id` must be computable
                // without constructor state.
                baseDataType = (IDataType)FormatterServices.GetUninitializedObject(t);

                if (baseDataType == null)
                    throw new Exception("Type instance for type: " + t + " Is null");

                Guid id = baseDataType.Id;

                // An empty `Id` usually means the id is set in a constructor that was skipped.
                // Throwing here makes the method return null, so the caller falls back to
                // `getInitializedObject`.
                if (baseDataType.Id == System.Guid.Empty)
                    throw new Exception("ID for datatype: " + t + " Is null");

                return baseDataType;
            }
            catch (Exception ex)
            {
                Logging._Debug(ex.ToString());
            }

            return null;
        }

        private static IDataType getInitializedObject(Type t)
        {
            IDataType baseDataType = null;

            try
            {
                // Needs a public parameterless constructor; any failure is logged and null is
                // returned.
                baseDataType = Activator.CreateInstance(t) as IDataType;
                return baseDataType;
            }
            catch (Exception ex)
            {
                Logging._Debug(ex.ToString());
            }

            return null;
        }

        static List<Type> m_systemDataTypes
        {
            get { return TypeFinder.FindClassesOfType<IDataType>(false); }
        } 
    }
}
