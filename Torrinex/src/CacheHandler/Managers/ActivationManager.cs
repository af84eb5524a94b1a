/*
 * Prepares the site's database and deployment plumbing at start-up. Run creates App_Plugins and
 * App_Code and points the umbracoDbDSN connection string at a SQL CE file when needed. It also
 * creates a SQL CE or SQL Azure database seeded with back-office users. The Umbraco start-up
 * events then replace the server messenger, build the file system and event managers, and run a
 * deploy. The stages talk to each other through marker files under the data folder: creating a
 * database writes deploy-initialize, ApplicationStarted turns that into deploy and a
 * fresh-database deploy, and ApplicationInitialized turns deploy-database into a new SQL CE
 * database. Static fields hold state shared by every handler for the life of the AppDomain.
 */
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Diagnostics;
using Umbraco.Courier.Core.Logging;

namespace Torrinex.CacheHandler.Managers
{
    using System.Web.Hosting;
    using System.Web.Script.Serialization;

    using Umbraco.Core.Configuration;
    using Umbraco.Core.Persistence;
    using Umbraco.Core.Sync;

    using Common;
    using Helpers;
    using FileSystems;
    using Messaging;
    using Models;
    using Tasks;
    using Umbraco.Courier.Persistence;

    using Umbraco.Core;

    /// <summary>
    /// Run is a static entry point that must run before the Umbraco events. The three overrides
    /// then run in Umbraco's usual order: Initialized, Starting, Started.
    /// </summary>
    public sealed class ActivationManager : ApplicationEventHandler
    {
        public const string UserInsertSql = "INSERT INTO [umbracoUser] ([userDisabled], [userNoConsole], [userType], [startStructureID], [startMediaID], [userName], [userLogin], [userPassword], [userEmail], [userLanguage]) VALUES (0, @5, @4, @7, @8, @0, @1, @2, @3, @6)";

        public const string UserUpdateSql = "UPDATE [umbracoUser] SET [userPassword] = @0 WHERE [userEmail] = @1";

        /// <summary>
        /// Rows are matched by email, the same key InsertUsers uses to find the user it just
        /// inserted.
        /// </summary>
        public const string UserUpdateSecurityStampToken = "UPDATE [umbracoUser] SET [securityStampToken] = @0 WHERE [userEmail] = @1";

        /// <summary>
        /// One row is inserted for each user and granted app pair.
        /// </summary>
        public const string UserAppInsertSql = "INSERT INTO [umbracoUser2app] ([user], [app]) VALUES (@0, @1)";

        /// <summary>
        /// Reads back the id of the user just inserted, because the insert statement returns
        /// nothing.
        /// </summary>
        public const string UserIdSelectSql = "SELECT [id] FROM [umbracoUser] WHERE [userEmail] = @0";

        /// <summary>
        /// InsertUsers treats a result of 0 as "no node with this unique id" and keeps its -1
        /// default.
        /// </summary>
        public const string NodeIdFromGuidSql = "SELECT [id] FROM [umbracoNode] WHERE [uniqueID] = @0";

        public const string UserTypeIdFromAlias = "SELECT [id] FROM [umbracoUserType] WHERE [userTypeAlias] = @0";

        /// <summary>
        /// This is the key used to read the connection string from
        /// ConfigurationManager.ConnectionStrings, both here and in Run.
        /// </summary>
        public const string UmbracoConnectionStringName = "umbracoDbDSN";
        public const string UmbracoCoreAssemblyFileName = "Umbraco.Core.dll";
        public const string UmbracoDatabaseTypeName = "Umbraco.Core.Persistence.UmbracoDatabase";
        public const string CourierCacheHandlerUIFileName = "Torrinex.CacheHandler.UI.dll";

        /// <summary>
        /// These are the only app aliases InsertUsers can grant; a "*" in a user's Apps list grants
        /// all eight.
        /// </summary>
        public static readonly string[] BackofficeApps = new[] { "content", "media", "developer", "member", "settings", "users", "translation", "forms" };

        /// <summary>
        /// With the default name this yields "Data Source=|DataDirectory|\Umbraco.sdf;Flush
        /// Interval=1;". |DataDirectory| resolves to App_Data, the same folder EnsureSqlCeDatabase
        /// checks for the file.
        /// </summary>
        private const string SqlCeConnectionStringFormat = @"Data Source=|DataDirectory|\{0};Flush Interval=1;";
        private const string SqlCeDefaultDatabaseName = "Umbraco.sdf";
        private const string SqlCeProviderName = "System.Data.SqlServerCe.4.0";
        private const string SqlServerProviderName = "System.Data.SqlClient";

        /// <summary>
        /// Compared by exact string equality; a SqlClient string equal to this is treated as "no
        /// database configured yet".
        /// </summary>
        private const string EmptyConnectionString = "Server=;Database=;User ID=;Password=";

        /// <summary>
        /// The assembly is matched by a case-insensitive prefix of its full name, and the handler
        /// types are then looked up by these full names through reflection.
        /// </summary>
        private const string MessagingWebAssemblyName = "Torrinex.Messaging.Web";
        private const string CourierCopyHandlerType = "Torrinex.Messaging.Web.Handlers.CopyCourierItemHandler";
        private const string CourierDeleteHandlerType = "Torrinex.Messaging.Web.Handlers.DeleteCourierItemHandler";
        private const string TrackExtractionHandlerType = "Torrinex.Messaging.Web.Handlers.TrackExtractionHandler";
        private const string TrackRetryExtractionHandlerType = "Torrinex.Messaging.Web.Handlers.TrackRetryExtractionHandler";

        /// <summary>
        /// All three are empty files under the site's data folder. Their presence, not their
        /// content, carries the signal from one stage to the next.
        /// </summary>
        private const string InitializeMarker = "deploy-initialize";
        private const string DatabaseMarker = "deploy-database";
        private const string DeployMarker = "deploy";

        /// <summary>
        /// InstanceKey appears in every trace and log label here, which lets the output of one
        /// AppDomain be told apart from another.
        /// </summary>
        public static readonly EventFeedbackSubscriber EventFeedback = new EventFeedbackSubscriber();

        /// <summary>
        /// Assigned in ApplicationStarted and reachable from other code as public statics.
        /// </summary>
        public static BasicEventManager BasicEventManager;
        public static WorkspaceManager WorkspaceManager;

        /// <summary>
        /// Filled by SqlCeDatabaseName on its first call and reused afterwards. A branch file that
        /// changes later in the same AppDomain is not picked up.
        /// </summary>
        private static string _currentDatabaseName;
        private static DeployManager _deployManager;
        private static UmbracoEventManager _umbracoEventManager;

        /// <summary>
        /// Both are assigned in ApplicationStarted. Within this file MessagingService is given a
        /// value only in the remote branch that lacks the messaging assembly; in the other branches
        /// the managers receive whatever value it already holds.
        /// </summary>
        internal static IFileSystem FileSystem;
        internal static MessagingService MessagingService;

        /// <summary>
        /// Handles the deploy-database marker. A new SQL CE database is created only when the
        /// configured connection is still the empty SqlClient placeholder.
        /// </summary>
        protected override void ApplicationInitialized(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext)
        {

            using (CourierBenchmark.TraceDuration<ActivationManager>(string.Format("ApplicationInitialized :: Instance Key {0}", EventFeedback.InstanceKey)))
            {
                var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

                // The marker is deleted before the provider check, so it is consumed even if no
                // database is created.
                if (DeleteMarkerFileIfExists(baseDirectory, DatabaseMarker))
                {
                    var connectionStringDetails = ConfigurationManager.ConnectionStrings[UmbracoConnectionStringName];
                    if (connectionStringDetails.ProviderName.Equals(SqlServerProviderName) && connectionStringDetails.ConnectionString.Equals(EmptyConnectionString))
                    {
                        var umbracoVersion = GetVersionFromConfig();

                        CourierLogHelper.Info<ActivationManager>("ApplicationInitialized :: Creating Sql CE database");
                        // EnsureSqlCeDatabase returns false when the .sdf already exists, so
                        // deploy-initialize is written only when this call created the file.
                        if (EnsureSqlCeDatabase(SqlCeConnectionString(baseDirectory), SqlCeProviderName, baseDirectory, umbracoVersion))
                        {
                            CreateMarkerFile(baseDirectory, InitializeMarker);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the server messenger with BatchedDatabaseServerMessenger through reflection,
        /// using a default-built options object. If the messenger type, the options type or the
        /// constructor taking (ApplicationContext, bool, options) is missing, nothing changes and
        /// the current messenger stays in place.
        /// </summary>
        protected override void ApplicationStarting(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext)
        {

            using (CourierBenchmark.TraceDuration<ActivationManager>(string.Format("ApplicationStarted :: Instance Key {0}", EventFeedback.InstanceKey)))
            {
                // how to create a database messenger
                var messengerType = typeof(Umbraco.Web.WebBootManager).Assembly.GetType("Umbraco.Web.BatchedDatabaseServerMessenger");
                // Looking the types up by name lets this code load against Umbraco builds that do
                // not contain them.
                if (messengerType != null)
                {
                    var optionType = typeof(Umbraco.Core.CoreBootManager).Assembly.GetType("Umbraco.Core.Sync.DatabaseServerMessengerOptions");
                    if (optionType != null)
                    {
                        var options = Activator.CreateInstance(optionType);
                        var ctor = messengerType.GetConstructor(new[] { typeof(ApplicationContext), typeof(bool), optionType });
                        if (ctor != null)
                        {
                            CourierLogHelper.Info<ActivationManager>("Configuring BatchedDatabaseServerMessenger");

                            var dbm = ctor.Invoke(new[] { applicationContext, true, options });
                            ServerMessengerResolver.Current.SetServerMessenger((IServerMessenger)dbm);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Chooses how the file system is built, creates the managers that share it, and decides
        /// between a fresh-database deploy and a normal deploy before calling Deploy.
        /// </summary>
        protected override void ApplicationStarted(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext)
        {

            using (CourierBenchmark.TraceDuration<ActivationManager>(string.Format("ApplicationStarted :: Instance Key {0}", EventFeedback.InstanceKey)))
            {
                var  environmentVariables = GetEnvironmentVariables();
                var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

                // Forces the assemblies referenced by the site, including those in bin, to load,
                // so that GetAssemblies below can see the messaging web assembly.
                System.Web.Compilation.BuildManager.GetReferencedAssemblies();

                var domain = AppDomain.CurrentDomain;

                var assemblies = domain.GetAssemblies();
                // The match is a prefix test, so a full name such as "Torrinex.Messaging.Web,
                // Version=..., Culture=..." is found whatever its version.
                var messagingAssembly = assemblies.FirstOrDefault(assembly => assembly.FullName.StartsWith(MessagingWebAssemblyName, StringComparison.OrdinalIgnoreCase));

                if (messagingAssembly != null)
                {
                    object copyHandlerInstance;
                    MethodInfo copyHandlerMethod;
                    // Each Resolve call returns its instance and its method either both set or
                    // both null, and the pairs are passed to FileSystem as they are.
                    copyHandlerInstance = ResolveCopyHandlerInstance(messagingAssembly, out copyHandlerMethod);

                    object deleteHandlerInstance;
                    MethodInfo deleteHandlerMethod;
                    deleteHandlerInstance = ResolveDeleteHandlerInstance(messagingAssembly, out deleteHandlerMethod);

                    object trackExtractionInstance;
                    MethodInfo trackExtractionMethod;
                    trackExtractionInstance = ResolveTrackExtractionHandlerInstance(messagingAssembly, out trackExtractionMethod);

                    object trackRetryExtractionInstance;
                    MethodInfo trackRetryExtractionMethod;
                    trackRetryExtractionInstance = ResolveTrackRetryExtractionHandlerInstance(messagingAssembly, out trackRetryExtractionMethod);

                    CourierLogHelper.Info<ActivationManager>("ApplicationStarting :: Running Courier on Umbraco Cloud");
                    FileSystem = new FileSystem(
                        baseDirectory,
                        copyHandlerInstance,
                        copyHandlerMethod,
                        deleteHandlerInstance,
                        deleteHandlerMethod,
                        trackExtractionInstance,
                        trackExtractionMethod,
                        trackRetryExtractionInstance,
                        trackRetryExtractionMethod);
                }
                else if (environmentVariables.IsRunningRemote)
                {
                    CourierLogHelper.Warn<ActivationManager>("ApplicationStarting :: Running Courier on Umbraco Cloud, but Messaging Web module was not found!");

                    FileSystem = new FileSystem(baseDirectory);
                    MessagingService = new MessagingService();
                    MessagingService.Initialize(MessagingService.GetWebsiteIdentifier());
                }
                else
                {
                    CourierLogHelper.Info<ActivationManager>("ApplicationStarting :: Running Courier locally");
                    FileSystem = new FileSystem(baseDirectory);
                    // Git hooks are created only on the local path.
                    CreateLocalGitHooks(baseDirectory);
                }

                // The message argument is a lambda, so RelativeDataFolder is read only when the
                // logger formats the message.
                CourierLogHelper.Info<ActivationManager>("ApplicationStarting :: Starting CacheHandler: {0}", () => FileSystem.RelativeDataFolder);
                var umbracoVersion = GetVersionFromConfig();

                // All three managers share the same FileSystem, and two of them also share the
                // same MessagingService value.
                _umbracoEventManager = new UmbracoEventManager(FileSystem, MessagingService, umbracoVersion, assemblies);
                BasicEventManager = new BasicEventManager(FileSystem, MessagingService);
                WorkspaceManager = new WorkspaceManager(FileSystem);

                // Earlier stages write deploy-initialize when they create a database. Consuming it
                // here turns it into the deploy marker and switches the DeployManager's third
                // argument from true to false.
                if (DeleteMarkerFileIfExists(baseDirectory, InitializeMarker))
                {
                    CourierLogHelper.Info<ActivationManager>("ApplicationStarted :: Transitioned to deploy marker :: Instance Key {0}",
                        () => EventFeedback.InstanceKey);

                    // a fresh install occurred and we are about to deploy a snapshot, so add the appropriate marker
                    CreateMarkerFile(baseDirectory, DeployMarker);

                    _deployManager = new DeployManager(FileSystem, MessagingService, false);

                    // These counts, together with the data folder, are reported through
                    // EventFeedback only on the fresh-database path.
                    var courierItemCount = _deployManager.FileSystem.GetCourierItemCount();
                    var courierDocumentCount = _deployManager.FileSystem.GetCourierDocumentCount();

                    EventFeedback.SetRevisionAlias(_deployManager.DataFolder);
                    EventFeedback.SetCreatedDatabase();
                    EventFeedback.SetTotalCourierItemCount(courierItemCount);
                    EventFeedback.SetTotalCourierDocumentCount(courierDocumentCount);
                }
                else
                {
                    _deployManager = new DeployManager(FileSystem, MessagingService, true);
                }

                // Deploy runs on both paths; only the DeployManager's construction differs.
                _deployManager.Deploy();

                EventHandlers.RemoveDocTypeImportExportMenuItem.Subscribe();
            }
        }

        /// <summary>
        /// Registers logging for AppDomain unload and process exit, and calls
        /// BindingRedirects.Initialize before anything else in Run. The log lambdas read
        /// ShutdownReason only when each event fires.
        /// </summary>
        public static void Run()
        {
            BindingRedirects.Initialize();

            AppDomain.CurrentDomain.DomainUnload += (sender, args) =>
            {
                CourierLogHelper.Info<ActivationManager>("AppDomain is about to unload :: Reason {0}", () => HostingEnvironment.ShutdownReason);
            };

            AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
            {
                CourierLogHelper.Info<ActivationManager>("AppDomain is about to exit process :: Reason {0}", () => HostingEnvironment.ShutdownReason);
            };

            // put the entire running logic on a method to avoid loading the extra referenced assemblies
            // since HttpRuntime.UnloadAppDomain will actually try to load the referenced asm again
            RunImpl();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RunImpl()
        {
                var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // A missing App_Code folder means this start-up will create it. Creating it is
                // what the following block keeps from raising more change notifications.
                var restartApp = !Directory.Exists(Path.Combine(baseDirectory, "App_Code"));

                if (restartApp)
                {
                    CourierLogHelper.Info<ActivationManager>("Run :: App_Code created, so shutdown is required");
                    var httpRuntime = typeof(HttpRuntime);
                    // FileChangesMonitor is a non-public static member of HttpRuntime. Stopping it
                    // keeps the folder creation below from raising further change notifications.
                    // Mono's HttpRuntime has no such member; there nothing is stopped.
                    var filesChangesMonitor = httpRuntime.GetProperty("FileChangesMonitor", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    // Each null-conditional step turns a missing property, value or method into a
                    // no-op instead of an exception.
                    var value = filesChangesMonitor?.GetValue(null);
                    var stopMethod = value?.GetType().GetMethod("Stop", BindingFlags.Instance | BindingFlags.NonPublic);
                    stopMethod?.Invoke(value, new object[] { });
                }

                // Both folders are created whether or not restartApp was set;
                // CreateFolderIfNotExists does nothing when a folder already exists.
                CreateFolderIfNotExists(baseDirectory, "App_Plugins");
                CreateFolderIfNotExists(baseDirectory, "App_Code");

                CourierLogHelper.Info<ActivationManager>("Run :: Instance Key {0}", () => EventFeedback.InstanceKey);
                try
                {
                    var environmentVariables = GetEnvironmentVariables();
                    var umbracoVersion = GetVersionFromConfig();

                    CourierLogHelper.Info<ActivationManager>(string.Format("Run :: Is running remote? {0}, Is using Sql Azure? {1}", environmentVariables.IsRunningRemote, environmentVariables.IsUsingSqlAzure));
                    CourierLogHelper.Debug<ActivationManager>(string.Format("Run :: Umbraco Version {0}", umbracoVersion));
                    
                    ConnectionStringSettings connectionStringDetails = ConfigurationManager.ConnectionStrings[UmbracoConnectionStringName];

                    string sqlCeConnectionString;

                    // Local path only, when neither the Azure connection-string variable nor the
                    // remote variable is present. Only this path checks for a missing connection
                    // string.
                    if (!environmentVariables.IsUsingSqlAzure && !environmentVariables.IsRunningRemote)
                    {
                    sqlCeConnectionString = SqlCeConnectionString(baseDirectory);

                        // guard against the scenario where we do not have a connection string
                        if (connectionStringDetails == null)
                        {
                            CourierLogHelper.Info<ActivationManager>("Run :: Exiting, no connection string found with name umbracoDbDSN");
                            return;
                        }

                        // Example: with branching enabled and a branch file named feature-x, the
                        // computed string is "Data
                        // Source=|DataDirectory|\feature-x_Umbraco.sdf;Flush Interval=1;". A
                        // configured "…Umbraco.sdf…" string would then be replaced in memory so
                        // that each branch uses its own file.
                        if (connectionStringDetails.ProviderName.Equals(SqlCeProviderName) && !connectionStringDetails.ConnectionString.Equals(sqlCeConnectionString))
                        {
                            CourierLogHelper.Info<ActivationManager>("Run :: Updating web.config with a Sql Ce connection string");

                            // we're sql ce
                            SetConnectionStringData(connectionStringDetails, sqlCeConnectionString, SqlCeProviderName);
                        }

                        // The database is created only for a SQL CE connection string and when its
                        // .sdf file does not exist yet. When it is created, deploy-initialize is
                        // written so the next stage runs a full deploy.
                        if (connectionStringDetails.ProviderName.Equals(SqlCeProviderName) && EnsureSqlCeDatabase(sqlCeConnectionString, SqlCeProviderName, baseDirectory, umbracoVersion))
                        {
                            CourierLogHelper.Info<ActivationManager>("Run :: Creating Sql CE database");
                            CreateMarkerFile(baseDirectory, InitializeMarker);
                        }
                    }

                    string notfoundSqlCeConnectionString;

                    // Runs whenever the site is not remote, even when the Azure variable is set.
                    // An empty or SqlClient provider with an empty or placeholder string is
                    // switched to SQL CE, and the database is created if its file is missing.
                    if (!environmentVariables.IsRunningRemote)
                    {
                        if (string.IsNullOrEmpty(connectionStringDetails.ProviderName) || connectionStringDetails.ProviderName.Equals(SqlServerProviderName))
                        {
                            if (string.IsNullOrEmpty(connectionStringDetails.ConnectionString) || connectionStringDetails.ConnectionString.Equals(EmptyConnectionString))
                            {
                                CourierLogHelper.Info<ActivationManager>("Run :: Updating web.config with a Sql Ce connection string");

                                // we've got nothing, force to sql ce
                                notfoundSqlCeConnectionString = SqlCeConnectionString(baseDirectory);
                                SetConnectionStringData(connectionStringDetails, notfoundSqlCeConnectionString, SqlCeProviderName);

                                if (EnsureSqlCeDatabase(notfoundSqlCeConnectionString, SqlCeProviderName, baseDirectory, umbracoVersion))
                                {
                                    CourierLogHelper.Info<ActivationManager>("Run :: Creating Sql CE database");
                                    CreateMarkerFile(baseDirectory, InitializeMarker);
                                }
                            }
                        }
                    }

                    // handle sql azure scenario
                    string sqlAzureConnectionString;
                    // The marker is deleted as it is read, so this block runs at most once per
                    // marker file.
                    if (DeleteSqlAzureMarkerIfExists(baseDirectory, out sqlAzureConnectionString))
                    {
                        CourierLogHelper.Info<ActivationManager>("Run :: Creating Sql Azure database");

                        if (!string.IsNullOrEmpty(sqlAzureConnectionString))
                        {
                            // Seeds users through the database helper and writes
                            // deploy-initialize, so ApplicationStarted performs the fresh-database
                            // deploy.
                            EnsureSqlAzureDatabase(baseDirectory, sqlAzureConnectionString, umbracoVersion);
                            CourierLogHelper.Info<ActivationManager>("Run :: Created schema for Sql Azure database");
                        }
                        else
                        {
                            CourierLogHelper.Info<ActivationManager>("Run :: No database schema created. ConnectionString was empty!");
                        }
                    }
                }
                catch (Exception exc)
                {
                    CourierLogHelper.Error<ActivationManager>("Run :: An exception was thrown during PreApplication start", exc);
                    // Rethrowing after logging lets the start-up failure surface instead of
                    // continuing with a half-prepared site.
                    throw;
                }
        }

        /// <summary>
        /// Returns null with a null method when the assembly or type is absent, without logging. It
        /// logs a warning only when the type exists but has no public HandleWithIdentity method.
        /// GetMethod by name alone throws if that method is overloaded, and CreateInstance needs a
        /// public parameterless constructor.
        /// </summary>
        private object ResolveCopyHandlerInstance(Assembly messagingAssembly, out MethodInfo courierCopyHandleMethod)
        {
            // copy handling logic
            if (messagingAssembly == null)
            {
                courierCopyHandleMethod = null;
                return null;
            }

            var copyHandlerType = messagingAssembly.GetType(CourierCopyHandlerType);
            if (copyHandlerType == null)
            {
                courierCopyHandleMethod = null;
                return null;
            }


            courierCopyHandleMethod = copyHandlerType.GetMethod("HandleWithIdentity");
            if (courierCopyHandleMethod == null)
            {
                CourierLogHelper.Warn<ActivationManager>(string.Format("ResolveCopyHandlerInstance :: Unable to find CopyCourierItemHandler: 'HandleWithIdentity' method in the {0} assembly during PreApplication start", messagingAssembly.FullName));
                return null;
            }


            var copyHandler = Activator.CreateInstance(copyHandlerType);
            return copyHandler;
        }

        /// <summary>
        /// Follows the same rules as ResolveCopyHandlerInstance for the delete handler type and its
        /// public HandleWithIdentity method.
        /// </summary>
        private object ResolveDeleteHandlerInstance(Assembly messagingAssembly, out MethodInfo courierDeleteHandleMethod)
        {
            if (messagingAssembly == null)
            {
                courierDeleteHandleMethod = null;
                return null;
            }

            var deleteHandlerType = messagingAssembly.GetType(CourierDeleteHandlerType);
            if (deleteHandlerType == null)
            {
                courierDeleteHandleMethod = null;
                return null;
            }


            courierDeleteHandleMethod = deleteHandlerType.GetMethod("HandleWithIdentity");
            if (courierDeleteHandleMethod == null)
            {
                CourierLogHelper.Warn<ActivationManager>(string.Format("ResolveDeleteHandlerInstance :: Unable to find DeleteCourierItemHandler: 'HandleWithIdentity' method in the {0} assembly during PreApplication start", messagingAssembly.FullName));
                return null;
            }


            var deleteHandler = Activator.CreateInstance(deleteHandlerType);
            return deleteHandler;
        }

        /// <summary>
        /// Follows the same pattern, but looks for a public method named Handle on the
        /// extraction-tracking handler type.
        /// </summary>
        private object ResolveTrackExtractionHandlerInstance(Assembly messagingAssembly, out MethodInfo trackExtractionMethod)
        {
            if (messagingAssembly == null)
            {
                trackExtractionMethod = null;
                return null;
            }

            var trackExtractionType = messagingAssembly.GetType(TrackExtractionHandlerType);
            if (trackExtractionType == null)
            {
                trackExtractionMethod = null;
                return null;
            }


            trackExtractionMethod = trackExtractionType.GetMethod("Handle");
            if (trackExtractionMethod == null)
            {
                CourierLogHelper.Warn<ActivationManager>(string.Format("ResolveTrackExtractionHandlerInstance :: Unable to find TrackExtractionHandler: 'Handle' method in the {0} assembly during PreApplication start", messagingAssembly.FullName));
                return null;
            }


            var trackExtraction = Activator.CreateInstance(trackExtractionType);
            return trackExtraction;
        }

        /// <summary>
        /// Follows the same pattern as ResolveTrackExtractionHandlerInstance for the retry
        /// handler's public Handle method.
        /// </summary>
        private object ResolveTrackRetryExtractionHandlerInstance(Assembly messagingAssembly, out MethodInfo trackRetryExtractionMethod)
        {
            if (messagingAssembly == null)
            {
                trackRetryExtractionMethod = null;
                return null;
            }

            var trackRetryExtractionType = messagingAssembly.GetType(TrackRetryExtractionHandlerType);
            if (trackRetryExtractionType == null)
            {
                trackRetryExtractionMethod = null;
                return null;
            }


            trackRetryExtractionMethod = trackRetryExtractionType.GetMethod("Handle");
            if (trackRetryExtractionMethod == null)
            {
                CourierLogHelper.Warn<ActivationManager>(string.Format("ResolveTrackRetryExtractionHandlerInstance :: Unable to find TrackRetryExtractionHandler: 'Handle' method in the {0} assembly during PreApplication start", messagingAssembly.FullName));
                return null;
            }


            var trackRetryExtraction = Activator.CreateInstance(trackRetryExtractionType);
            return trackRetryExtraction;
        }

        /// <summary>
        /// Writes post-merge and post-checkout hooks into the nearest .git folder above the site.
        /// Each hook is written only if it does not exist yet, so existing hooks are never
        /// overwritten. Paths inside the hooks are relative to the repository root, where git runs
        /// hooks.
        /// </summary>
        private void CreateLocalGitHooks(string baseDirectory)
        {
            var gitDirectory = LocateGitDirectory(baseDirectory);

            if (string.IsNullOrEmpty(gitDirectory))
            {
                return;
            }

            var hooksFolder = Path.Combine(gitDirectory, @"hooks");
            if (!Directory.Exists(hooksFolder))
            {
                // The hooks folder is created if missing, so the File.Exists checks and writes
                // below have a target folder.
                Directory.CreateDirectory(hooksFolder);
            }

            var postMergeFileName = Path.Combine(gitDirectory, "hooks", "post-merge");
            var postCheckoutFileName = Path.Combine(gitDirectory, "hooks", "post-checkout");

            // Example: gitDirectory "C:\src\site\.git" gives sitesFolder "C:\src\site\". A
            // baseDirectory of "C:\src\site\web\" then gives websiteRoot "web\", so post-merge
            // writes "web/data/deploy". If the site is the repository root, websiteRoot is empty
            // and the path is "data/deploy".
            var sitesFolder = gitDirectory.Replace(".git", "");
            var websiteRoot = baseDirectory.Replace(sitesFolder, "");
            if (File.Exists(postMergeFileName) == false)
            {
                // The post-merge hook creates the deploy marker file, which the deploy stage picks
                // up on the site's next start.
                var contents = websiteRoot.Replace(@"\", @"/").ToLowerInvariant() + "data/deploy";

                File.WriteAllLines(postMergeFileName, new[] { @"#!/bin/sh", string.Format(@"echo > {0}", contents) });
            }

            if (File.Exists(postCheckoutFileName) == false)
            {
                // On branch checkouts only (checkoutType 1), the hook deletes umbraco.config,
                // empties the branch folder and writes one file named after the branch with its
                // first "/" turned into "-". For example, feature/login becomes feature-login,
                // which SqlCeDatabaseName turns into feature-login_Umbraco.sdf.
                var courierFolder = websiteRoot.Replace(@"\", @"/").ToLowerInvariant() + "app_data/courier/branch";
                var umbracoConfigFile = websiteRoot.Replace(@"\", @"/").ToLowerInvariant() + "app_data/umbraco.config";

                File.WriteAllLines(postCheckoutFileName, new[] { @"#!/bin/sh",
                        "prevHEAD=$1", "newHEAD=$2", "checkoutType=$3", "",
                        "if [ $checkoutType -eq 1 ]", "then", "\tBRANCH=$(git rev-parse --abbrev-ref HEAD)", "\tBRANCH=\"${BRANCH/\\//-}\"",
                        string.Format("\tmkdir -p \"{0}\"", courierFolder), string.Format("\trm -f {0}",  umbracoConfigFile),
                        string.Format("\trm -rf {0}/*", courierFolder), string.Format("\techo '' > {0}/$BRANCH", courierFolder), "fi", "" });
            }
        }

        /// <summary>
        /// Walks upward one parent at a time. For "C:\a\b" it checks C:\a\b\.git and then
        /// C:\a\.git, and stops at C:\a because that folder's parent is the volume root, so the
        /// root itself is never checked and an empty string is returned.
        /// </summary>
        private string LocateGitDirectory(string currentDirectory)
        {
            // look for a git directory above the directory
            var gitDirectory = Path.Combine(currentDirectory, ".git");
            if (Directory.Exists(gitDirectory))
            {
                return gitDirectory;
            }

            var dirInfo = new DirectoryInfo(currentDirectory);

            // could not find git directory all the way down to the root of the volume, so just exit
            if (dirInfo.Parent == null || dirInfo.Parent.FullName == dirInfo.Root.FullName)
            {
                return string.Empty;
            }

            // go up a directory, and try again
            return LocateGitDirectory(dirInfo.Parent.FullName);
        }

        /// <summary>
        /// Flips ConfigurationElement's private read-only flag so the loaded setting can be changed
        /// in memory. Nothing here writes the change to disk. A null providerName keeps the current
        /// provider.
        /// </summary>
        private static void SetConnectionStringData(ConnectionStringSettings settings, string connString, string providerName)
        {
            // HACK because ConfigurationElement is inherently readonly and there's no other way to change the ConnectionString value at runtime for Sql Ce connection
            var fi = typeof(ConfigurationElement).GetField(
                "_bReadOnly",
                BindingFlags.NonPublic | BindingFlags.Instance) ?? typeof(ConfigurationElement).GetField("readOnly", BindingFlags.NonPublic | BindingFlags.Instance); // Mono names it readOnly

            fi.SetValue(settings, false);

            settings.ConnectionString = connString;
            if (providerName != null)
            {
                settings.ProviderName = providerName;
            }
        }

        /// <summary>
        /// Returns true only when it created the database in this call. The file path and the
        /// connection string both come from SqlCeDatabaseName, so the check and the creation target
        /// the same App_Data file.
        /// </summary>
        private static bool EnsureSqlCeDatabase(string connectionString, string providerName, string rootPath, Version version)
        {
            var databaseFileName = Path.Combine(rootPath, "App_Data", SqlCeDatabaseName(rootPath));
            if (File.Exists(databaseFileName) == false)
            {
                CreateSqlCeDatabase(connectionString);
                var umbracoCore = LoadUmbracoCore();
                var syntaxProviderObject = UmbracoDbHelper.LoadSqlCeSyntaxProvider();
                CreateDatabaseSchema(umbracoCore, syntaxProviderObject, connectionString, providerName, version);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Always returns true. It writes deploy-initialize after seeding users, whatever users the
        /// data folder held.
        /// </summary>
        private static bool EnsureSqlAzureDatabase(string baseDirectory, string sqlAzureConnectionString, Version version)
        {
            var umbracoCore = LoadUmbracoCore();
            var syntaxProviderObject = UmbracoDbHelper.LoadSqlServerSyntaxProvider();
            CreateDatabaseSchema(umbracoCore, syntaxProviderObject, sqlAzureConnectionString, SqlServerProviderName, version);
            CreateMarkerFile(baseDirectory, InitializeMarker);

            return true;
        }

        private static void CreateSqlCeDatabase(string connectionString)
        {
            UmbracoDbHelper.CreateSqlCeDatabase(connectionString);
        }

        /// <summary>
        /// Loads Umbraco.Core.dll from the site's bin folder by path, not through the normal
        /// probing of referenced assemblies.
        /// </summary>
        private static Assembly LoadUmbracoCore()
        {
            var umbracoCorePath = Path.Combine(HttpRuntime.BinDirectory, UmbracoCoreAssemblyFileName);
            var umbracoCoreAssembly = Assembly.LoadFrom(umbracoCorePath);
            return umbracoCoreAssembly;
        }

        /// <summary>
        /// Gets a database object for the given provider, syntax provider and version from the
        /// helper, then seeds back-office users into it.
        /// </summary>
        internal static void CreateDatabaseSchema(Assembly umbracoCoreAssembly, object syntaxProvider, string connectionString, string providerName, Version version)
        {
            var db = UmbracoDbHelper.GetDatabaseInstance(connectionString, providerName, syntaxProvider, version);
            InsertUsers(db);
        }

        /// <summary>
        /// Each *.courier file under data/backoffice/users holds one JSON user. Files that
        /// deserialize to null are skipped; if the folder is missing, nothing is inserted. Each
        /// user is inserted and read back by email; next it gets a security stamp where the schema
        /// has one, and then one app row per granted app.
        /// </summary>
        private static void InsertUsers(Database db)
        {
            // first check if there's anything to insert by looking for a folder called backoffice in data folder
            string backofficeUserFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "backoffice", "users");
            var directoryInfo = new DirectoryInfo(backofficeUserFilePath);
            if (directoryInfo.Exists)
            {
                var javaScriptSerializer = new JavaScriptSerializer();
                var files = directoryInfo.GetFiles("*.courier");
                foreach (var fileInfo in files)
                {
                    using (var reader = fileInfo.OpenText())
                    {
                        var backofficeUser = javaScriptSerializer.Deserialize<BackofficeUser>(reader.ReadToEnd());
                        if (backofficeUser == null)
                        {
                            continue;
                        }

                        // A site setting chooses which of the two stored password hashes goes into
                        // userPassword.
                        var password = Common.Configuration.UseLegacyEncodingForBackofficeUsers(AppDomain.CurrentDomain.BaseDirectory)
                                           ? backofficeUser.HashedPasword
                                           : backofficeUser.ModernHashedPasword;

                        var backofficeUserConfiguration = BackofficeUserTask.GetBackOfficeUserConfig(backofficeUser);

                        // determine content start node refererence, if we have one
                        var startNodeId = -1;
                        // Guid.Empty means no start node was configured. Otherwise the Guid is
                        // turned into a node id, and a result of 0 keeps the default of -1.
                        if (backofficeUserConfiguration.StartNodeContent != Guid.Empty)
                        {
                            var possibleNodeId = db.ExecuteScalar<int>(NodeIdFromGuidSql, backofficeUserConfiguration.StartNodeContent);
                            if (possibleNodeId != 0)
                            {
                                startNodeId = possibleNodeId;
                            }
                        }

                        // determine media start node reference, if we have one
                        var startMediaNodeId = -1;
                        if (backofficeUserConfiguration.StartNodeMedia != Guid.Empty)
                        {
                            var possibleMediaNodeId = db.ExecuteScalar<int>(NodeIdFromGuidSql, backofficeUserConfiguration.StartNodeMedia);
                            if (possibleMediaNodeId != 0)
                            {
                                startMediaNodeId = possibleMediaNodeId;
                            }
                        }

                        // The user type alias is turned into an id. No fallback is applied here if
                        // no row matches.
                        var userTypeId = db.ExecuteScalar<int>(UserTypeIdFromAlias, backofficeUserConfiguration.UserType);

                        // insert user into database
                        db.Execute(
                            UserInsertSql,
                            backofficeUser.Name,
                            backofficeUser.Email,
                            password,
                            backofficeUser.Email,
                            userTypeId,
                            backofficeUserConfiguration.DisableBackOfficeAccess,
                            backofficeUserConfiguration.Language,
                            startNodeId,
                            startMediaNodeId);

                        var newUserId = db.ExecuteScalar<int>(UserIdSelectSql, backofficeUser.Email);

                        // when upgrade to 7.7.2 they added a column that is required and no default value is there
                        if (UmbracoCompatibilityHelper.UserHasSecurityStamp)
                        {
                            db.Execute(UserUpdateSecurityStampToken, Guid.NewGuid().ToString(), backofficeUser.Email);
                        }

                        // insert applications
                        foreach (var backofficeApp in BackofficeApps)
                        {
                            // The loop runs over BackofficeApps, so app names in the config
                            // outside that list are ignored. Apps ["Content", "forms"] gives rows
                            // for content and forms, and ["*"] gives all eight.
                            if (backofficeUserConfiguration.Apps.Any(
                                x => x == "*" || string.Equals(x, backofficeApp, StringComparison.OrdinalIgnoreCase)))
                            {
                                db.Execute(UserAppInsertSql, newUserId, backofficeApp);
                            }
                        }
                    }
                }
            }
        }

        private static void CreateFolderIfNotExists(string rootPath, string folderName)
        {
            var fullPath = Path.Combine(rootPath, folderName);
            if (!Directory.Exists(fullPath))
            {
                Directory.CreateDirectory(fullPath);
            }
        }

        /// <summary>
        /// Creates the data folder if needed, then an empty marker file. An existing marker is left
        /// as it is, so calling this twice is harmless.
        /// </summary>
        private static void CreateMarkerFile(string rootPath, string markerFileName)
        {
            var dataFolder = Path.Combine(rootPath, "data");
            if (!Directory.Exists(dataFolder))
            {
                Directory.CreateDirectory(dataFolder);
            }

            var markerFile = Path.Combine(rootPath, "data", markerFileName);
            if (!File.Exists(markerFile))
            {
                using (File.Create(markerFile))
                {
                }
            }
        }

        /// <summary>
        /// Returns true only when the marker existed and was removed, which lets callers act on
        /// each marker once.
        /// </summary>
        private static bool DeleteMarkerFileIfExists(string rootPath, string markerFileName)
        {
            var filePath = Path.Combine(rootPath, "data", markerFileName);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the first line is used as the connection string. An empty file yields an empty
        /// string, which Run logs as "no schema created".
        /// </summary>
        private static bool DeleteSqlAzureMarkerIfExists(string rootPath, out string connectionString)
        {
            var filePath = Path.Combine(rootPath, "App_Data", "install-sqlazure");
            if (File.Exists(filePath))
            {
                // read the first line of the file to get the connection string
                var fileContents = File.ReadAllLines(filePath);
                connectionString = fileContents.Any() ? fileContents[0] : string.Empty;
                File.Delete(filePath);
                return true;
            }

            connectionString = string.Empty;
            return false;
        }

        /// <summary>
        /// Prefers UmbracoVersion.Current. Otherwise it parses the umbracoConfigurationStatus app
        /// setting, dropping everything from the first "-", so "7.6.3-beta" becomes 7.6.3. A
        /// missing or empty setting yields 0.0.0, and a value that is not a version makes the
        /// Version constructor throw.
        /// </summary>
        private static Version GetVersionFromConfig()
        {
            var version = UmbracoVersion.Current;
            if (version != null)
            {
                return version;
            }

            // fall back to reading the version from the app settings
            var umbVersion = ConfigurationManager.AppSettings["umbracoConfigurationStatus"];
            if (string.IsNullOrEmpty(umbVersion))
            {
                return new Version(0, 0, 0);
            }

            if (umbVersion.Contains("-"))
            {
                umbVersion = umbVersion.Substring(0, umbVersion.IndexOf("-", StringComparison.Ordinal));
            }

            return new Version(umbVersion);
        }

        private static string SqlCeConnectionString(string baseDirectory)
        {
            return string.Format(SqlCeConnectionStringFormat, SqlCeDatabaseName(baseDirectory));
        }

        /// <summary>
        /// With the "uaas.branch" app setting equal to "enabled" (any case), the name comes from
        /// the first file in App_Data\courier\branch. No file, or no folder, gives
        /// "master_Umbraco.sdf"; in all other cases the name is plain Umbraco.sdf.
        /// </summary>
        private static string SqlCeDatabaseName(string baseDirectory)
        {
            if (string.IsNullOrEmpty(_currentDatabaseName))
            {
                var isUaasBranchingEnabled = ConfigurationManager.AppSettings["uaas.branch"];

                // is the app setting "uaas.branch" enabled?
                if (!string.IsNullOrEmpty(isUaasBranchingEnabled) && isUaasBranchingEnabled.Equals("enabled", StringComparison.OrdinalIgnoreCase))
                {
                    // read the first file name inside the branch folder
                    var branchFolder = Path.Combine(baseDirectory, "App_Data", "courier", "branch");
                    var branchDirectoryInfo = new DirectoryInfo(branchFolder);
                    var file = branchDirectoryInfo.Exists ? branchDirectoryInfo.GetFiles("*", SearchOption.TopDirectoryOnly).FirstOrDefault() : null;
                    _currentDatabaseName = file == null ?
                        string.Format("{0}_{1}", "master", SqlCeDefaultDatabaseName) :
                        string.Format("{0}_{1}", NormalizeName(file.Name), SqlCeDefaultDatabaseName);
                }
                else
                {
                    _currentDatabaseName = SqlCeDefaultDatabaseName;
                }
            }

            return _currentDatabaseName;
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with "-" and lowercases the
        /// result; on Windows, "Feature?X" becomes "feature-x".
        /// </summary>
        private static string NormalizeName(string name)
        {
            return Path.GetInvalidFileNameChars().Aggregate(name, (current, c) => current.Replace(c, '-')).ToLowerInvariant();
        }

        /// <summary>
        /// Holds the two flags read from the process environment; they are fixed once constructed.
        /// </summary>
        private class TorrinexEnvironmentVariables
        {
            public TorrinexEnvironmentVariables(bool isUsingSqlAzure, bool isRunningRemote)
            {
                IsUsingSqlAzure = isUsingSqlAzure;
                IsRunningRemote = isRunningRemote;
            }

            public bool IsUsingSqlAzure { get; private set; }

            public bool IsRunningRemote { get; private set; }
        }

        /// <summary>
        /// Only the presence of each key is tested; the values are ignored. Azure App Service
        /// exposes connection strings and app settings as environment variables with the
        /// SQLAZURECONNSTR_ and APPSETTING_ prefixes.
        /// </summary>
        private static TorrinexEnvironmentVariables GetEnvironmentVariables()
        {
            var environmentVariables = Environment.GetEnvironmentVariables().OfType<DictionaryEntry>().ToArray();

            var isUsingSqlAzure = environmentVariables.Any(x => x.Key.Equals("SQLAZURECONNSTR_umbracoDbDSN"));
            var isRunningRemote = environmentVariables.Any(x => x.Key.Equals("APPSETTING_WEBSITE_NODE_DEFAULT_VERSION"));
            return new TorrinexEnvironmentVariables(isUsingSqlAzure, isRunningRemote);
        }
    }
}
