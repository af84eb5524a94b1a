/*
 * Builds one NHibernate session factory from the Courier connection string and hands out a single
 * session and a single transaction per ambient context. That context is the current HTTP request's
 * Items when a request is present, and the CallContext otherwise. The factory is built when the
 * Nested holder's static field is initialized, no later than first use of Instance. It picks the
 * MySQL, SQL CE or SQL Server setup and maps every assembly that holds an ItemCrud type tagged for
 * NHibernateProvider. Callers open work with GetSession or BeginTransaction and finish it with
 * CommitTransaction or RollbackTransaction; rollback also closes the session.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Web;
using FluentNHibernate.Cfg;
using FluentNHibernate.Mapping;
using NHibernate;
using NHibernate.Cache;
using NHibernate.Cfg;
using NHibernate.Context;
using NHibernate.Criterion;
using Umbraco.Courier.Core;
using System.Collections.Generic;
using Umbraco.Courier.Core.Helpers;
using FluentNHibernate.Cfg.Db;
using FluentNHibernate.Conventions.Helpers;

namespace Umbraco.Courier.Persistence.V6.NHibernate
{
    public sealed class NHibernateSessionManager
    {
        /// <summary>
        /// Assigned once in the constructor and shared by every context; only sessions and
        /// transactions are kept per context.
        /// </summary>
        private ISessionFactory sessionFactory;
        /// <summary>
        /// Key for the transaction in HttpContext.Items or CallContext, matching the store chosen
        /// by threadTransaction.
        /// </summary>
        private const string TRANSACTION_KEY = "CONTEXT_TRANSACTION";
        private const string SESSION_KEY = "CONTEXT_SESSION";
        private static ConcurrentDictionary<string, ISession> sessions;

        public static NHibernateSessionManager Instance
        {
            get
            {
                // Reading this field makes the runtime run Nested's static initializer once, which
                // builds the factory on that first use.
                return Nested.instance;
            }
        }


        ///
        /// Constructor for the NHibernateSessionManager.
        ///
        NHibernateSessionManager()
        {
            // Building the factory here means a bad connection string or mapping fails during type
            // initialization of Nested, so every use of Instance fails with it.
            InitSessionFactory();
        }

        /// 
        /// Initializes the NHibernate session factory using defined mapping assemblies.
        /// 
        private void InitSessionFactory()
        {

            using (var b = new Bench("Loading factory"))
            {
                sessions = new ConcurrentDictionary<string, ISession>();
                var conn = Umbraco.Courier.Core.Settings.dbConn;

                // The checks run in order on a lower-cased copy, so the markers match in any case
                // and the MySQL marker wins if a string holds several.
                if (conn.ToLower().Contains("datalayer=mysql"))
                {
                    // Example: "datalayer=MySql;server=db;database=u" loses its marker to become
                    // ";server=db;database=u", and Trim(';') gives "server=db;database=u"; only
                    // leading and trailing semicolons are removed.
                    var connectionString = conn.Replace("datalayer=mysql", "", StringComparison.OrdinalIgnoreCase)
                        .Trim(';');
                    sessionFactory = GetMySqlSessionFactory(connectionString);
                }
                else if (conn.ToLower().Contains("sqlce4umbraco"))
                {
                    // For SQL CE the configured string is not used; the factory always opens
                    // Umbraco.sdf in the data directory.
                    var connectionString = @"Data Source=|DataDirectory|Umbraco.sdf";
                    sessionFactory = GetMSSqlCESessionFactory(connectionString);
                }
                else if (conn.ToLower().Contains("datalayer=mssql"))
                {
                    var connectionString = conn.Replace("datalayer=mssql", "", StringComparison.OrdinalIgnoreCase)
                        .Trim(';');
                    sessionFactory = GetMSSqlSessionFactory(connectionString);
                }
                else
                {
                    // With no known marker, the whole string goes unchanged to the SQL Server
                    // setup.
                    sessionFactory = GetMSSqlSessionFactory(conn);
                }

            }
        }

        /// 
        /// Allows you to register an interceptor on a new session.  This may not be called if there is already
        /// an open session attached to the current context.
        /// 
        public void RegisterInterceptor(IInterceptor interceptor)
        {
            ISession session = threadSession;

            if ((session != null) && session.IsOpen)
            {
                throw new CacheException("You cannot register an interceptor once a session has already been opened");
            }

            // GetSession opens a new session only when none is stored, so the interceptor takes
            // effect only when the context holds no session at all.
            GetSession(string.Empty, interceptor);
        }

        public ISession GetSession(string key)
        {
            return GetSession(key, null);
        }

        /// 
        /// Gets a session with or without an interceptor.  This method is not called directly; instead,
        /// it gets invoked from other public methods.
        /// 
        private ISession GetSession(string key, IInterceptor interceptor)
        {
            // The key does not select a session; every call in one context gets the same stored
            // session.
            ISession session = threadSession;


            // A stored session is returned even if it has been closed; a new one is opened only
            // after CloseSession has cleared the slot.
            if (session == null)
            {
                if (interceptor != null)
                {
                    session = sessionFactory.OpenSession(interceptor);
                }
                else
                {
                    session = sessionFactory.OpenSession();
                }
                // Storing the session makes later GetSession and BeginTransaction calls in this
                // context reuse it.
                threadSession = session;
            }

            return session;
        }

        /// 
        /// Closes the current session.
        /// 
        public void CloseSession()
        {
            ISession session = threadSession;

            // The slot is cleared before Close, so the next GetSession opens a fresh session even
            // if Close throws.
            threadSession = null;
            if (session != null && session.IsOpen)
            {
                session.Close();
            }

        }

        /// 
        /// Starts a database transaction.
        /// 
        public void BeginTransaction(string key)
        {
            ITransaction transaction = threadTransaction;

            // A transaction already stored is reused, so nested BeginTransaction calls all share
            // the first one.
            if (transaction == null)
            {
                transaction = GetSession(key).BeginTransaction();
                threadTransaction = transaction;
            }
        }

        /// 
        /// Commits the database transaction.
        /// 
        public void CommitTransaction(string key)
        {
            ITransaction transaction = threadTransaction;

            try
            {
                if (transaction != null && !transaction.WasCommitted
                    && !transaction.WasRolledBack)
                {
                    transaction.Commit();
                    // The slot is cleared only after a successful commit, so a failed commit still
                    // leaves the transaction for RollbackTransaction to find.
                    threadTransaction = null;
                }
            }
            catch (HibernateException ex)
            {
                // On a failed commit, the rollback also closes the session before the exception is
                // passed on.
                RollbackTransaction();
                throw ex;
            }
        }

        /// 
        /// Rollsback the database transaction.
        /// 
        public void RollbackTransaction()
        {
            ITransaction transaction = threadTransaction;
            try
            {
                // The slot is cleared first, so the context holds no transaction even if Rollback
                // throws; the finally block then always closes the session.
                threadTransaction = null;
                if (transaction != null && !transaction.WasCommitted && !transaction.WasRolledBack)
                {
                    transaction.Rollback();
                }
            }
            catch (HibernateException ex)
            {
                throw ex;
            }
            finally
            {
                CloseSession();
            }
        }

        /// 
        /// If within a web context, this uses HttpContext to store the transaction.
        /// Otherwise, it uses CallContext.
        /// 
        private ITransaction threadTransaction
        {
            get
            {
                // The store is chosen on every get and set, so a value set outside a request is
                // not seen inside one, and the reverse.
                if (IsInWebContext())
                {
                    return (ITransaction)HttpContext.Current.Items[TRANSACTION_KEY];
                }
                else
                {
                    return (ITransaction)CallContext.GetData(TRANSACTION_KEY);
                }
            }
            set
            {
                if (IsInWebContext())
                {
                    HttpContext.Current.Items[TRANSACTION_KEY] = value;
                }
                else
                {
                    CallContext.SetData(TRANSACTION_KEY, value);
                }
            }
        }

        /// 
        /// If within a web context, this uses HttpContext to store the session.
        /// Otherwise, it uses CallContext.
        /// 
        private ISession threadSession
        {
            get
            {
                if (IsInWebContext())
                {
                    return (ISession)HttpContext.Current.Items[SESSION_KEY];
                }
                else
                {
                    return (ISession)CallContext.GetData(SESSION_KEY);
                }
            }
            set
            {
                if (IsInWebContext())
                {
                    HttpContext.Current.Items[SESSION_KEY] = value;
                }
                else
                {
                    CallContext.SetData(SESSION_KEY, value);
                }
            }
        }

        /// 
        /// Checks to see if we are currently executing within an HttpRequest.
        /// 
        /// True if this is a web context.
        private static bool IsInWebContext()
        {
            return HttpContext.Current != null;
        }

        private static ISessionFactory GetMySqlSessionFactory(string connectionString)
        {
            return Fluently.Configure()
            .Database(MySQLConfiguration.Standard.ConnectionString(c =>
                                        {
                                            c.Is(connectionString);
                                        }))
            .Mappings(m =>
           {
               foreach (var assembly in getProviderAssemblies())
               {
                   m.FluentMappings.AddFromAssembly(assembly);
               }
           })
            .ExposeConfiguration(c =>
            {
                // hbm2ddl.keywords set to none stops NHibernate from reading database metadata to
                // auto-quote reserved words; only the MySQL setup sets it.
                c.Properties.Add("hbm2ddl.keywords", "none");
            })
            .BuildSessionFactory();
        }

        /// <summary>
        /// Only the SQL Server setup fixes the MsSql2005 dialect and ReadCommitted isolation, logs
        /// SQL through ShowSql, and maps with DefaultLazy.Never so that entities are not
        /// lazy-loaded.
        /// </summary>
        private static ISessionFactory GetMSSqlSessionFactory(string connectionString)
        {
            return Fluently.Configure()
            .Database(MsSqlConfiguration.MsSql2005     
                        .IsolationLevel(System.Data.IsolationLevel.ReadCommitted)
                        .ConnectionString(c =>
                                        {
                                            c.Is(connectionString);                                        
                                        })
                        .ShowSql())
            .Mappings(m =>
            {
                foreach (var assembly in getProviderAssemblies())
                {
                    m.FluentMappings.AddFromAssembly(assembly).Conventions.Add(DefaultLazy.Never());
                }
            })
            .CurrentSessionContext<ThreadStaticSessionContext>()
            .BuildSessionFactory();
        }


        private static ISessionFactory GetMSSqlCESessionFactory(string connectionString)
        {
            // The SQL CE setup uses the same assembly mappings with no extra settings.
            return Fluently.Configure()
            .Database(MsSqlCeConfiguration.Standard.ConnectionString(c =>
            {
                c.Is(connectionString);
            }))
            .Mappings(m =>
            {
                foreach (var assembly in getProviderAssemblies())
                {
                    m.FluentMappings.AddFromAssembly(assembly);
                }
            })
            .BuildSessionFactory();
        }

        private static List<Assembly> getProviderAssemblies()
        {
            List<Assembly> assemblies = new List<Assembly>();
            // If no tagged ItemCrud types are found, the list is empty and the factory is built
            // with no mappings.
            var types = TypeFinder.FindClassesOfType<ItemCrud>(false, false);
            foreach (var type in types)
            {
                var attrs = type.GetCustomAttributes(typeof(ItemCrudAttribute), false);

                // Only the type's item-crud attributes are read, whatever other attributes it
                // carries.
                if (attrs.Length > 0 && attrs[0] is ItemCrudAttribute)
                {
                    var attr = (ItemCrudAttribute)attrs[0];
                    // Each assembly is added once: two tagged types in one assembly give a single
                    // entry, kept in the order the types were found.
                    if (attr.ItemPersistenceProvider == typeof(NHibernateProvider) && !assemblies.Contains(type.Assembly))
                    {
                        assemblies.Add(type.Assembly);
                    }
                }
            }
            return assemblies;
        }

        /// <summary>
        /// This holder keeps the instance in a static readonly field, which the CLR initializes
        /// once even when several threads touch it at the same time.
        /// </summary>
        private class Nested
        {
            internal static readonly NHibernateSessionManager instance = new NHibernateSessionManager();
        }
    }
}
