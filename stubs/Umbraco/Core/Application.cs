// Stand-in for the CMS host: the application, its context and the start-up that calls every
// ApplicationEventHandler of the bin assemblies.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Web;
using Umbraco.Core.Persistence;
using Umbraco.Core.Services;

namespace Umbraco.Core
{
    public class ApplicationContext
    {
        public ApplicationContext(DatabaseContext databaseContext, ServiceContext services)
        {
            DatabaseContext = databaseContext;
            Services = services;
        }

        public static ApplicationContext Current { get; set; }

        public DatabaseContext DatabaseContext { get; private set; }

        public ServiceContext Services { get; private set; }

        /// <summary>
        /// Opens the database of the connection string `umbracoDbDSN`, creates the schema and its
        /// default data where they are missing, and makes the context current.
        /// </summary>
        public static ApplicationContext EnsureContext()
        {
            if (Current != null)
                return Current;
            var settings = ConfigurationManager.ConnectionStrings["umbracoDbDSN"];
            var database = new UmbracoDatabase(settings.ConnectionString, settings.ProviderName);
            // The schema is created on the first EnsureContext in each process, with no check for
            // a configured version and no install step.
            new DatabaseSchemaHelper(database).CreateDatabaseSchema();
            return Current = new ApplicationContext(new DatabaseContext(database), new ServiceContext(database));
        }
    }

    public class DatabaseContext
    {
        public DatabaseContext(UmbracoDatabase database)
        {
            Database = database;
        }

        public UmbracoDatabase Database { get; private set; }
    }

    public interface IApplicationEventHandler
    {
        void OnApplicationInitialized(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext);
        void OnApplicationStarting(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext);
        void OnApplicationStarted(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext);
    }

    public abstract class ApplicationEventHandler : IApplicationEventHandler
    {
        public void OnApplicationInitialized(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext)
        {
            ApplicationInitialized(umbracoApplication, applicationContext);
        }

        public void OnApplicationStarting(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext)
        {
            ApplicationStarting(umbracoApplication, applicationContext);
        }

        public void OnApplicationStarted(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext)
        {
            ApplicationStarted(umbracoApplication, applicationContext);
        }

        protected virtual void ApplicationInitialized(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext)
        {
        }

        protected virtual void ApplicationStarting(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext)
        {
        }

        protected virtual void ApplicationStarted(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext)
        {
        }
    }

    /// <summary>
    /// The site's application: on start the context, then Initialized, Starting and Started of
    /// every public ApplicationEventHandler found in the site's assemblies.
    /// </summary>
    public abstract class UmbracoApplicationBase : HttpApplication
    {
        private static readonly object StartLock = new object();
        private static bool _started;

        protected void Application_Start(object sender, EventArgs e)
        {
            // The static flag makes start-up run once per AppDomain, even when several
            // HttpApplication instances call Application_Start.
            lock (StartLock)
            {
                if (_started)
                    return;
                _started = true;
                var context = ApplicationContext.EnsureContext();
                // Handlers come only from public, non-abstract ApplicationEventHandler subclasses
                // that have a parameterless constructor; types that fail to load are skipped, and
                // every handler gets all three calls with no condition.
                var handlers = FindEventHandlers(System.Web.Compilation.BuildManager.GetReferencedAssemblies().Cast<Assembly>());
                foreach (var handler in handlers)
                    handler.OnApplicationInitialized(this, context);
                foreach (var handler in handlers)
                    handler.OnApplicationStarting(this, context);
                OnApplicationStarting(context);
                foreach (var handler in handlers)
                    handler.OnApplicationStarted(this, context);
            }
        }

        /// <summary>
        /// Runs between Starting and Started: the web layer maps its routes here.
        /// </summary>
        protected virtual void OnApplicationStarting(ApplicationContext context)
        {
        }

        public static List<IApplicationEventHandler> FindEventHandlers(IEnumerable<Assembly> assemblies)
        {
            return assemblies.SelectMany(GetLoadableTypes)
                .Where(t => t.IsPublic && !t.IsAbstract && typeof(ApplicationEventHandler).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
                .Distinct()
                .Select(t => (IApplicationEventHandler)Activator.CreateInstance(t))
                .ToList();
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }
    }

    /// <summary>
    /// The host's boot manager; the project only reads its assembly.
    /// </summary>
    public class CoreBootManager
    {
    }

    /// <summary>
    /// Dispose runs DisposeResources at most once, with no lock, no finalizer and no IsDisposed
    /// flag.
    /// </summary>
    public abstract class DisposableObject : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            DisposeResources();
            GC.SuppressFinalize(this);
        }

        protected abstract void DisposeResources();
    }
}
