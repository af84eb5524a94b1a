using System;
using System.Collections.Generic;
using System.Linq;
namespace Umbraco.Courier.Persistence.V6.NHibernate
{
	using System.Configuration;
	using global::NHibernate;
	#region Using Directives
	using Umbraco.Courier.Core;
	using Umbraco.Courier.Core.Helpers;
	#endregion

	/// <summary>
	/// Provides Methods and Properties to accessing shared data across all providers
	/// </summary>
	public class NHibernateProvider : ItemCrudProvider
	{
		private object m_sessionLockObj = new object();
		private static Guid m_providerID = new Guid("e0474ca8-e73b-11df-9492-0800200c9a66");
		private static Dictionary<string, ISession> sessions;

		#region Initialization Stuff

		public NHibernateProvider()
		{
			this.Name = "Umbraco 6.x NHibernate persistence layer";
			this.Id = m_providerID;
			this.Description = "Uses NHibernate to interact with the Umbraco 6 database, to bypass the event model as well as provide support for transactions";
			this.RequiresHttpContext = false;
			// Initialize the session dictionary
			sessions = new Dictionary<string, ISession>();
		}
		#endregion

		#region ItemCrudProvider Implementation

		/// <summary>
		/// Operations done when the application start, typically setting up the session factory
		/// so that it only starts once instead of every request
		/// </summary>
		public override void onAppStart()
		{
			Courier.Core.Helpers.Logging._Debug("loading session factory");
			if (m_sessionFactory == null)
			{
				// Look up in the webconfig the name of the connection string
				ConnectionStringSettings conn = this.ConnectionString;
				// With no provider-specific connection string, the umbracoDbDSN entry is used.
				if (conn == null)
				{
					conn = ConfigurationManager.ConnectionStrings["umbracoDbDSN"];
				}
				// CreateSessionFactory stores the factory in the static field itself, so its
				// return value is not needed here.
				CreateSessionFactory(conn);
			}
		}

		/// <summary>
		/// Holds the currently active NHibernate session
		/// </summary>
		public ISession Session
		{
			get
			{
				// Check to see if there's no session
				if (m_session == null)
				{
					// OpenSession ignores its key, so every caller shares this one session.
					OpenSession("default");
				}
				return m_session;
			}
			set
			{
				m_session = value;
			}
		}
		/// <summary>
		/// Holds the singleton instance of the SessionFactory
		/// </summary>
		public ISessionFactory SessionFactory
		{
			get
			{
				if (m_sessionFactory == null)
				{
					// Look up in the webconfig the name of the connection string
					ConnectionStringSettings conn = this.ConnectionString;
					if (conn == null)
					{
						conn = ConfigurationManager.ConnectionStrings["umbracoDbDSN"];
					}
					m_sessionFactory = CreateSessionFactory(conn);
				}
				return m_sessionFactory;
			}
			set
			{
				m_sessionFactory = value;
			}
		}
		/// <summary>
		/// Holds the singleton instance of the Transaction
		/// </summary>
		public ITransaction Transaction
		{
			get
			{
				if (m_transaction == null)
				{
					// BeginTransaction keeps an existing transaction, so this returns the same one
					// until CloseSession clears it.
					BeginTransaction("default");
				}
				return m_transaction;
			}
			set
			{
				m_transaction = value;
			}
		}
		/// <summary>
		/// Opens a new transaction on the current NHibernate session
		/// </summary>
		/// <param name="key"></param>
		public override void BeginTransaction(string key)
		{
			if (m_transaction == null)
			{
				// Reading Session opens a session first if none is held.
				m_transaction = this.Session.BeginTransaction();
			}
		}
		/// <summary>
		/// Closes the current NHibernate session, thus releasing
		/// all resources held by it
		/// </summary>
		/// <param name="key"></param>
		public override void CloseSession(string key)
		{
			#region Close transaction
			if (m_transaction != null)
			{
				m_transaction.Dispose();
				m_transaction = null;
			}
			#endregion

			#region Close Session
			if (this.Session != null && this.Session.IsOpen == true)
			{
				this.Session.Close();
			}
			// Disposing and clearing the field makes the next Session read open a fresh session.
			if (this.Session != null)
			{
				this.Session.Dispose();
				this.Session = null;
			}
			#endregion
			// Resetting the flag lets OpenSession create a new session next time.
			base.SessionOpened = false;
		}
		/// <summary>
		/// Commits the current Nhibernate transaction
		/// </summary>
		/// <param name="key"></param>
		public override void CommitTransaction(string key)
		{
			// Does nothing when no transaction was begun. The field is cleared after commit, so
			// the next BeginTransaction starts a new one in the same session.
			if (m_transaction != null)
			{
				m_transaction.Commit();
				m_transaction.Dispose();
				m_transaction = null;
			}
		}
		/// <summary>
		/// Looks up and changes member types and their properties in the database.
		/// </summary>
		public Helpers.MemberTypeHelper MemberTypeHelper
		{
			get { return m_memberTypeHelper; }
		}

		/// <summary>
		/// Gets the currently opened NHibernate session
		/// </summary>
		/// <returns></returns>
		public static ISession GetCurrentSession()
		{
			// Get the current session
			return NHibernateProvider.Instance().Session;
		}
		/// <summary>
		/// Initializes the provider
		/// </summary>
		/// <param name="key"></param>
		public override void Initialize(string key)
		{
			// The flag is set before the base call, so base.Initialize runs at most once per
			// instance.
			if (this.Initialized == false)
			{
				this.Initialized = true;
				base.Initialize(key);
			}
		}
		/// <summary>
		/// Calls Rollback on the current transaction
		/// </summary>
		/// <param name="key"></param>
		public override void Rollback(string key)
		{
			// Rolls back only when both a session and a transaction are held.
			if (m_session != null && m_transaction != null)
			{
				m_transaction.Rollback();
			}
		}

		/// <summary>
		/// Returns an instance of the NHibernate provider
		/// </summary>
		/// <returns></returns>
		public static NHibernateProvider Instance()
		{
			// Returns null when the provider registered under this id is not an
			// NHibernateProvider.
			return ProviderModel.ItemPersistenceProviderCollection.Instance.GetProvider(m_providerID) as NHibernateProvider;
		}
		/// <summary>
		/// Opens an NHibernate session
		/// </summary>
		/// <param name="key"></param>
		public override void OpenSession(string key)
		{
			// A new session is opened when the flag is off or the field is empty.
			if (!this.SessionOpened || m_session == null)
			{
				this.SessionOpened = true;
				// Clear cache..
				ClearCache();
				this.Session = this.SessionFactory.OpenSession();
			}
		}

		private void ClearCache()
		{
			// Drops the data type list cached in DataTypeHelper so entries loaded in an earlier
			// session are not reused.
			lock (NHibernate.Helpers.DataTypeHelper._dtList)
				NHibernate.Helpers.DataTypeHelper._dtList.Clear();
		}

		private readonly Helpers.MemberTypeHelper m_memberTypeHelper = new Helpers.MemberTypeHelper();
		private ISession m_session;
		/// <summary>
		/// Static, so one factory is shared by every instance for the life of the process.
		/// </summary>
		private static ISessionFactory m_sessionFactory;
		private ITransaction m_transaction;

		private static ISessionFactory CreateSessionFactory(string conn)
		{
			using (new Bench("Loading factory"))
			{
				// Once a factory exists, later calls return it and never rebuild it with a
				// different connection string.
				if (m_sessionFactory != null) return m_sessionFactory;

				// The check is case-insensitive. The marker is removed and semicolons are trimmed
				// from both ends, so "server=db;datalayer=MySQL" becomes "server=db".
				if (conn.ToLower().Contains("datalayer=mysql"))
				{
					m_sessionFactory = GetMySqlSessionFactory(conn.Replace("datalayer=mysql", "", StringComparison.OrdinalIgnoreCase).Trim(new char[] { ';' }));
				}
				else if (conn.ToLower().Contains("sqlce4umbraco"))
				{
					// The given connection string is ignored; SQL CE always uses Umbraco.sdf in
					// the data directory.
					m_sessionFactory = GetMSSqlCESessionFactory(@"Data Source=|DataDirectory|Umbraco.sdf");
				}
				else
				{
					m_sessionFactory = GetMSSqlSessionFactory(conn);
				}

				return m_sessionFactory;
			}
		}

		private static ISessionFactory CreateSessionFactory(ConnectionStringSettings conn)
		{
			using (new Bench("Loading factory"))
			{
				// Same rule as the string overload: an existing factory is returned unchanged.
				if (m_sessionFactory != null) return m_sessionFactory;

				// Provider names are compared exactly and case-sensitively. Any other value,
				// including an empty one, falls through to SQL CE.
				if (conn.ProviderName == "System.Data.SqlClient")
				{
					m_sessionFactory = GetMSSqlSessionFactory(conn.ConnectionString);
				}
				else if (conn.ProviderName == "MySql.Data.MySqlClient")
				{
					m_sessionFactory = GetMySqlSessionFactory(conn.ConnectionString);
				}
				else
				{
					m_sessionFactory = GetMSSqlCESessionFactory(@"Data Source=|DataDirectory|Umbraco.sdf");
				}

				return m_sessionFactory;
			}
		}
		
		private static ISessionFactory GetMySqlSessionFactory(string connectionString)
		{
			return FluentNHibernate.Cfg.Fluently.Configure()
				.Database(FluentNHibernate.Cfg.Db.MySQLConfiguration.Standard
				.ConnectionString(c =>
				  c.Is(connectionString)))
				.Mappings(m =>
				{
					// Add all the assemblies, use the NHibernate Attributes
					foreach (var asm in getProviderAssemblies())
						m.FluentMappings.AddFromAssembly(asm);
				})
				.ExposeConfiguration(c =>
				{
					// Stops NHibernate from reading and auto-quoting reserved words for MySQL.
					// Properties.Add throws if the key is already present.
					c.Properties.Add("hbm2ddl.keywords", "none");
				})
				.BuildSessionFactory();
		}

		private static ISessionFactory GetMSSqlSessionFactory(string connectionString)
		{
			return FluentNHibernate.Cfg.Fluently.Configure()
				.Database(FluentNHibernate.Cfg.Db.MsSqlConfiguration.MsSql2005
				.IsolationLevel(System.Data.IsolationLevel.ReadCommitted)
				.ConnectionString(c =>
				  c.Is(connectionString)))
				.Mappings(m =>
			{
				// Add all the assemblies, use the NHibernate Attributes
				foreach (var asm in getProviderAssemblies())
					m.FluentMappings.AddFromAssembly(asm);
				})
				.BuildSessionFactory();
		}

		private static ISessionFactory GetMSSqlCESessionFactory(string connectionString)
		{
			return FluentNHibernate.Cfg.Fluently.Configure()
				.Database(FluentNHibernate.Cfg.Db.MsSqlCeConfiguration.Standard
				.ConnectionString(c =>
				  c.Is(connectionString)))
				.Mappings(m =>
				{
					// Add all the assemblies, use the NHibernate Attributes
					foreach (var asm in getProviderAssemblies())
						m.FluentMappings.AddFromAssembly(asm);
				})
				.BuildSessionFactory();
		}

		/// <summary>
		/// Gets a list of all the assemblies in the TypeFinder
		/// to provide support for Linq-to-NHibernate
		/// </summary>
		/// <returns></returns>
		private static List<System.Reflection.Assembly> getProviderAssemblies()
		{
			List<System.Reflection.Assembly> providerAssemblies = new List<System.Reflection.Assembly>();
			foreach (Type crudClass in TypeFinder.FindClassesOfType<ItemCrud>(false, false))
			{
				var attribs = crudClass.GetCustomAttributes(false);
				// Only the first custom attribute is inspected, so an ItemCrudAttribute listed
				// after another attribute is not seen.
				if (attribs.Length > 0 && attribs[0] is ItemCrudAttribute)
				{
					var crudAttrib = (ItemCrudAttribute)attribs[0];
					// Each assembly is added once, even when it holds several persisters for this
					// provider.
					if (crudAttrib.ItemPersistenceProvider == typeof(NHibernateProvider) && !providerAssemblies.Contains(crudClass.Assembly))
					{
						providerAssemblies.Add(crudClass.Assembly);
					}
				}
			}
			return providerAssemblies;
		}

		public override int GetNodeId(Guid uniqueId)
		{
			// No exception handling here, unlike GetUniqueId, so query failures reach the caller.
			var nodeId = GetCurrentSession().CreateSQLQuery("SELECT id from umbracoNode WHERE uniqueid = :uniqueid")
								   .SetGuid("uniqueid", uniqueId)
								   .UniqueResult<int>();

			return nodeId;
		}

		public override int GetNodeId(Guid uniqueId, Guid nodeObjectType)
		{
			var nodeId = GetCurrentSession().CreateSQLQuery("SELECT id from umbracoNode WHERE uniqueid = :uniqueid AND nodeObjectType = :type")
								   .SetGuid("uniqueid", uniqueId)
								   .SetGuid("type", nodeObjectType)
								   .UniqueResult<int>();
			return nodeId;
		}

		public override Guid GetUniqueId(int nodeId)
		{
			// Any exception from the query yields Guid.Empty instead of propagating.
			try
			{
				var uniqueId = GetCurrentSession().CreateSQLQuery("SELECT uniqueId from umbracoNode WHERE id = :id")
								   .SetInt32("id", nodeId)
								   .UniqueResult<Guid>();
				return uniqueId;
			}
			catch
			{
				return Guid.Empty;
			}

		}

		public override Guid GetUniqueId(int nodeId, Guid nodeObjectType)
		{
			try
			{
				var uniqueId = GetCurrentSession().CreateSQLQuery("SELECT uniqueId from umbracoNode WHERE id = :id AND nodeObjectType = :type")
								   .SetInt32("id", nodeId)
								   .SetGuid("type", nodeObjectType)
								   .UniqueResult<Guid>();
				return uniqueId;
			}
			catch
			{
				return Guid.Empty;
			}
		}
		/// <summary>
		/// Runs raw SQL. Parameter keys must match the named placeholders in the query; null
		/// parameters means none are bound.
		/// </summary>
		public override IList<T> Query<T>(string query, Dictionary<string, object> parameters)
		{
			var q = GetCurrentSession().CreateSQLQuery(query);
			if (parameters != null)
			{
				foreach (var parameter in parameters)
				{
					q.SetParameter(parameter.Key, parameter.Value);
				}
			}
			return q.List<T>();
		}

		public override Tuple<Guid, Guid> GetUniqueIdWithType(int nodeId)
		{
			Guid nodeUniqueId = Guid.Empty;
			Guid nodeType = Guid.Empty;
			// Use Session...
			var node = Helpers.CmsNodeHelper.GetNode(nodeId, GetCurrentSession());
			// A missing node, or one without a UniqueId, gives a pair of Guid.Empty values and a
			// logged error.
			if (node != null && node.UniqueId.HasValue)
			{
				nodeUniqueId = node.UniqueId.Value;
				nodeType = node.NodeObjectType.Value;
			}
			else
			{
				Courier.Core.Diagnostics.Logging.RevisionLog.Instance.Error(this, "PersistenceManager", "Could not resolve: " + nodeId.ToString() + " To a uniqueID");
			}
			return new Tuple<Guid, Guid>(nodeUniqueId, nodeType);
		}

		/// <summary>
		/// Messages passed to this provider are dropped.
		/// </summary>
		public override void Log(string type, string comment)
		{
		}
		#endregion
	}
}
