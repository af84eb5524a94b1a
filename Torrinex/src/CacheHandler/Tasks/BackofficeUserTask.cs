/*
 * Reads back-office user JSON files from a folder and creates or updates the matching users
 * directly in the Umbraco database. Run loads the Umbraco core assembly at runtime and drives its
 * database type through reflection, using the connection string captured by the constructor. Each
 * file goes to DetermineUserOperation. That method replaces only the password for a known email,
 * or inserts a new user with settings chosen by GetBackOfficeUserConfig. Processed files are
 * renamed with a leading underscore so later runs skip them, and the old and new paths are sent to
 * the messaging service.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Script.Serialization;
using Torrinex.CacheHandler.Common;
using Torrinex.CacheHandler.FileSystems;
using Torrinex.CacheHandler.Managers;
using Torrinex.CacheHandler.Messaging;
using Torrinex.CacheHandler.Models;
using Umbraco.Courier.Core.Logging;
using Configuration = Torrinex.CacheHandler.Common.Configuration;

namespace Torrinex.CacheHandler.Tasks
{
    public class BackofficeUserTask : BaseTask
    {
        private readonly IFileSystem _fileSystem;
        private readonly IMessagingService _messagingService;
        private readonly string _userEmail;
        private readonly string _userName;
        private readonly string _connectionString;
        private readonly string _providerName;

        public BackofficeUserTask(IFileSystem fileSystem, IMessagingService messagingService, string userEmail, string userName)
        {
            _fileSystem = fileSystem;
            _messagingService = messagingService;
            _userEmail = userEmail;
            _userName = userName;

            // This is a unique ID we can use to stop duplication of messages
            UniqueId = Guid.NewGuid();

            // When no connection string with this name is configured, _connectionString and
            // _providerName stay null and are passed that way to the database constructor in Run.
            ConnectionStringSettings connectionStringSettings = ConfigurationManager.ConnectionStrings[ActivationManager.UmbracoConnectionStringName];
            if (connectionStringSettings != null)
            {
                _connectionString = connectionStringSettings.ConnectionString;
                _providerName = connectionStringSettings.ProviderName;
            }
        }

        public override void Run()
        {
            CourierLogHelper.Info<BackofficeUserTask>("Running the BackofficeUserTask");

            var di = new DirectoryInfo(_fileSystem.AbsoluteBackofficeUserFolder);
            if (di.Exists)
            {
                // A leading underscore marks files already handled by an earlier run, because they
                // are renamed below, so only fresh files are read.
                var backofficeFiles = di.GetFiles("*.courier").Where(x => !x.Name.StartsWith("_")).ToList();

                if (backofficeFiles.Any())
                {
                    List<string> filesToCopy = new List<string>();
                    List<string> filesToRemove = new List<string>();
                    var umbracoCorePath = Path.Combine(HttpRuntime.BinDirectory, ActivationManager.UmbracoCoreAssemblyFileName);
                    // The database type is reached by reflection. The core assembly is loaded from
                    // the web app's bin folder and the type is constructed with the connection
                    // string and provider name. Execute and ExecuteScalar are resolved once here
                    // and reused for every file.
                    var umbracoCoreAssembly = Assembly.LoadFrom(umbracoCorePath);
                    Type umbracoDatabase = umbracoCoreAssembly.GetType(ActivationManager.UmbracoDatabaseTypeName);
                    var databaseInstance = Activator.CreateInstance(umbracoDatabase, _connectionString, _providerName);
                    MethodInfo executeMethodInfo = umbracoDatabase.GetMethod("Execute", new[] { typeof(string), typeof(object[]) });
                    MethodInfo genericExecuteScalarMethodInfo = umbracoDatabase.GetMethod("ExecuteScalar", new[] { typeof(string), typeof(object[]) });
                    // ExecuteScalar is generic, so it is closed over object here, and callers
                    // null-check or cast its result.
                    MethodInfo genericExecuteScalar = genericExecuteScalarMethodInfo.MakeGenericMethod(new Type[] { typeof(object) });
                    var serializer = new JavaScriptSerializer();
                    foreach (var file in backofficeFiles)
                    {
                        using (var sr = file.OpenText())
                        {
                            var user = serializer.Deserialize<BackofficeUser>(sr.ReadToEnd());
                            if (user == null)
                            {
                                // A file that deserializes to null is skipped before the rename
                                // step, so it keeps its name and is read again on the next run.
                                continue;
                            }

                            DetermineUserOperation(user, databaseInstance, executeMethodInfo, genericExecuteScalar);
                        }

                        // Copy/remove file
                        filesToRemove.Add(file.FullName);
                        // The original path is queued for removal and the path returned by
                        // RenameFile for the prefixed name is queued for copy; 'user1.courier'
                        // becomes '_user1.courier'.
                        filesToCopy.Add(_fileSystem.RenameFile(file.Name, "_" + file.Name, file.FullName));
                    }

                    // Every matched file is listed, including skipped ones, without its extension:
                    // 'a.courier' and 'b.courier' give 'a, b'.
                    string stringOfJobs = string.Join(", ", backofficeFiles.Select(x => x.Name.Replace(".courier", "")));
                    if (_messagingService != null)
                    {
                        // The removal request carries a fresh Guid while the copy request carries
                        // the task's UniqueId.
                        _messagingService.SendRemoveAndCommitRequest(Guid.NewGuid(), filesToRemove, string.Format("Removing processed user object for '{0}'", stringOfJobs), _userEmail, _userName);
                        _messagingService.SendCopyAndCommitRequest(UniqueId, filesToCopy, string.Format("Adding user object for '{0}'", stringOfJobs), _userEmail, _userName);
                    }
                }
            }
        }

        public override void Cancel()
        {
        }

        /// <summary>
        /// Chooses between updating and inserting by looking the user up by email. Every call
        /// passes the SQL and its own argument array wrapped together in one object[], matching the
        /// reflected (string, object[]) signatures.
        /// </summary>
        private void DetermineUserOperation(BackofficeUser user, object databaseInstance, MethodInfo executeMethodInfo, MethodInfo genericExecuteScalar)
        {
            // Use the legacy or the modern hashed password depending on the configuration
            string backOfficePassword = Configuration.UseLegacyEncodingForBackofficeUsers(AppDomain.CurrentDomain.BaseDirectory) ? user.HashedPasword : user.ModernHashedPasword;

            // Determine if the user already exists
            var existingUserId = genericExecuteScalar.Invoke(databaseInstance, new object[] { ActivationManager.UserIdSelectSql, new object[] { user.Email } });
            // An existing user only has its password replaced, and the name, user type, start
            // nodes and app rows already stored stay as they are.
            if (existingUserId != null)
            {
                // Update Existing User Password Only
                executeMethodInfo.Invoke(databaseInstance, new object[] { ActivationManager.UserUpdateSql, new object[] { backOfficePassword, user.Email } });
            }
            else
            {
                // Create New User

                // Determine values for the new user
                var config = GetBackOfficeUserConfig(user);

                // The start node stays -1 when the configuration gives Guid.Empty or when no node
                // has that Guid; a miss is only logged at debug level.
                var startNodeContent = -1;
                if (config.StartNodeContent != Guid.Empty)
                {
                    var foundContentNode = genericExecuteScalar.Invoke(databaseInstance, new object[] { ActivationManager.NodeIdFromGuidSql, new object[] { config.StartNodeContent } });
                    if (foundContentNode != null)
                    {
                        startNodeContent = (int) foundContentNode;
                    }
                    else
                    {
                        CourierLogHelper.Debug<BackofficeUserTask>(string.Format("Content Start Node didn't exist - Guid {0}", config.StartNodeContent));
                    }
                }

                var startNodeMedia = -1;
                if (config.StartNodeMedia != Guid.Empty)
                {
                    var foundMediaNode = genericExecuteScalar.Invoke(databaseInstance, new object[] { ActivationManager.NodeIdFromGuidSql, new object[] { config.StartNodeMedia } });
                    if (foundMediaNode != null)
                    {
                        startNodeMedia = (int) foundMediaNode;
                    }
                    else
                    {
                        CourierLogHelper.Debug<BackofficeUserTask>(string.Format("Media Start Node didn't exist - Guid {0}", config.StartNodeMedia));
                    }
                }

                // The configured user type alias must resolve to a row, because a null result
                // fails the cast to int with an exception and no user is inserted.
                int foundUserTypeId =
                    (int) genericExecuteScalar.Invoke(databaseInstance, new object[] { ActivationManager.UserTypeIdFromAlias,
                                                new object[] { config.UserType } });

                // The order of these values must match the placeholders of UserInsertSql; the
                // email is supplied twice.
                object[] parameters = new object[] { user.Name, user.Email, backOfficePassword, user.Email, foundUserTypeId, config.DisableBackOfficeAccess, config.Language, startNodeContent, startNodeMedia };

                // Create the user
                executeMethodInfo.Invoke(databaseInstance, new object[] {
                                         ActivationManager.UserInsertSql,
                                         parameters });

                // Get the user id
                var userId = (int) genericExecuteScalar.Invoke(databaseInstance, new object[] { ActivationManager.UserIdSelectSql,
                                            new object[] { user.Email } });

                // Add application entries for the user
                foreach (var backofficeApp in ActivationManager.BackofficeApps)
                {
                    // Check if configured to support this backoffice app
                    if (config.Apps.Any(x => x == "*" || string.Equals(x, backofficeApp, StringComparison.OrdinalIgnoreCase)))
                    {
                        // The id used here is read back by email right after the insert. One app
                        // row is added for each ActivationManager.BackofficeApps entry that
                        // config.Apps names, ignoring case, or that '*' covers. Apps ['*'] grants
                        // every app, and ['Content'] matches 'content'.
                        executeMethodInfo.Invoke(databaseInstance, new object[] {
                                                 ActivationManager.UserAppInsertSql,
                                                 new object[] { userId, backofficeApp } });
                    }
                }
            }
        }

        /// <summary>
        /// Picks the configuration by priority. First comes the entry whose EmailMatch occurs
        /// anywhere in the email, ignoring case, so 'admin' matches an email containing 'Admin'.
        /// Next is the entry whose CloudUserType exactly equals UserType, then the entry with
        /// CloudUserType '*'. Within each rule the first entry in list order wins.
        /// </summary>
        internal static BackofficeUserConfiguration GetBackOfficeUserConfig(BackofficeUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            List<BackofficeUserConfiguration> backofficeUserConfigurations = Configuration.GetBackOfficeConfiguration(AppDomain.CurrentDomain.BaseDirectory);
            BackofficeUserConfiguration defaultBackofficeUserConfiguration = backofficeUserConfigurations.FirstOrDefault(x => x.CloudUserType == "*");
            // A null Email throws here once any entry has a non-empty EmailMatch.
            if (backofficeUserConfigurations.Any(x => !string.IsNullOrEmpty(x.EmailMatch) && user.Email.IndexOf(x.EmailMatch, StringComparison.InvariantCultureIgnoreCase) > -1))
            {
                defaultBackofficeUserConfiguration = backofficeUserConfigurations.FirstOrDefault(x => !string.IsNullOrEmpty(x.EmailMatch) && user.Email.IndexOf(x.EmailMatch, StringComparison.InvariantCultureIgnoreCase) > -1);
            }
            else if (!string.IsNullOrEmpty(user.UserType) && backofficeUserConfigurations.Any(x => x.CloudUserType == user.UserType))
            {
                defaultBackofficeUserConfiguration = backofficeUserConfigurations.FirstOrDefault(x => x.CloudUserType == user.UserType);
            }

            // Reached only when nothing matched and no '*' entry exists, so
            // Configuration.GetDefaultConfig supplies the values.
            if (defaultBackofficeUserConfiguration == null)
            {
                CourierLogHelper.Debug<BackofficeUserTask>(string.Format("A default configuration couldn't be found for {0}, using default config options", user.Email));
                defaultBackofficeUserConfiguration = Configuration.GetDefaultConfig();
            }

            return defaultBackofficeUserConfiguration;
        }
    }
}
