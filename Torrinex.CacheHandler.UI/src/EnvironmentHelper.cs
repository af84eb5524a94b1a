/*
 * Works out which deployment environment the site runs in, reads the environment list and upstream
 * URL from config/UmbracoDeploy.config, and picks a baseline environment to pull from. The current
 * type comes from a marker file named development, staging or live in an "environment" folder
 * beside the site root, and falls back to "local". On local, the baseline is the next configured
 * environment. On development, or when only one environment is configured, the baseline is built
 * from the upstream URL. The other methods look environments up by type or name, list push targets
 * and check for a pending restore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Torrinex.CacheHandler.UI.Settings;

namespace Torrinex.CacheHandler.UI
{
    using System.IO;

    internal class EnvironmentHelper
    {
        /// <summary>
        /// Holds one of the names in _environmentNames, or "local" when no marker file is found.
        /// </summary>
        private readonly string _currentEnvironment;
        private readonly DeployEnvironments _settings;
        private readonly List<Settings.Environment> _environments;
        private readonly Settings.Environment _local;
        private readonly Settings.Environment _baseline;
        private readonly List<string> _environmentNames =
            new List<string> { "development", "staging", "live" };

        public EnvironmentHelper(string currentUrl)
        {
            var file = Path.Combine(HttpRuntime.AppDomainAppPath, "config", "UmbracoDeploy.config");
            _settings = UmbracoDeploySettings.Read(file);
            // A missing Environments list becomes empty, so the index and LINQ lookups below work
            // on an empty list instead of failing.
            _environments = _settings.Environments ?? new List<Settings.Environment>();
            _local = new Settings.Environment()
            {
                Name = "local",
                Type = "local",
                Value = currentUrl.ToLower()
            };

            // Must run before the baseline is chosen, because GetNextEnvironment compares against
            // _currentEnvironment.
            _currentEnvironment = GetCurrentEnvironmentType();

            if (_currentEnvironment == "local")
            {
                // set baseline as the next environment
                _baseline = GetNextEnvironment();
            }
            else
            {
                // load baseline from the upstream setting
                if (_currentEnvironment == "development" || _environments.Count == 1)
                {
                    // Staging or live with more than one configured environment skips this branch
                    // and keeps a null baseline.
                    var url = _settings.Upstream;
                    if (!string.IsNullOrEmpty(url))
                    {
                        _baseline = new Settings.Environment()
                        {
                            Name = "Baseline",
                            Type = "baseline",
                            Value = url
                        };
                    }
                }
            }
        }

        public DeployEnvironments Settings => _settings;

        public Settings.Environment GetNextEnvironment()
        {
            // get the index of the next environment, if there is any
            var idx = _environments.FindIndex(x => x.Type == _currentEnvironment );
            // On local, the type "local" is usually absent from the settings, so the first
            // configured environment is returned.
            if (idx < 0)
            {
                // didn't find the current environment in the settings - return the first one
                return _environments.FirstOrDefault();
            }

            // With three environments and current live at index 2, 2 + 1 equals 3, so there is
            // nothing after it.
            if (idx + 1 == _environments.Count)
            {
                // we're already on the last environment
                return null;
            }

            // return the next environment
            return _environments[idx + 1];
        }

        public Settings.Environment GetPullEnvironment()
        {
            return _baseline;
        }

        public IEnumerable<Settings.Environment> GetConfiguredEnvironments()
        {
            return _environments;
        }

        public Settings.Environment GetCurrentEnvironment()
        {
            if (_currentEnvironment == "local")
            {
                return _local;
            }

            // Returns null when the marker file names a type that is not in the configuration.
            return _environments.FirstOrDefault(x => x.Type == _currentEnvironment);
        }

        public IEnumerable<Settings.Environment> GetAvailableEnvironments()
        {
            var available = new List<Settings.Environment>();
            available.AddRange(_environments.Where(x => x.Type != _currentEnvironment));
            // On local the baseline is already a configured entry, so the type check keeps it from
            // being listed twice.
            if (_baseline != null && !available.Any(x => x.Type == _baseline.Type))
            {
                available.Add(_baseline);
            }

            return available;
        }

        /// <summary>
        /// If names collide, the baseline wins over local, and local wins over the configured list.
        /// </summary>
        public Settings.Environment GetEnvironmentByName(string name)
        {
            // lookup by baseline first
            if (_baseline != null && name == _baseline.Name) return _baseline;

            // then lookup by local
            if (_local != null && name == _local.Name) return _local;

            // then lookup by environments
            return _environments.FirstOrDefault(x => x.Name == name);
        }

        public bool IsPendingRestoreAvailable()
        {
            if (HttpContext.Current == null) return false;
            var pendingRestoreFolder =
                new DirectoryInfo(HttpContext.Current.Server.MapPath("~/app_data/courier/revisions/_restore"));
            // Only a non-empty _restore folder counts, meaning it must contain at least one
            // subdirectory.
            if (pendingRestoreFolder.Exists && pendingRestoreFolder.EnumerateDirectories().Any())
                return true;
            return false;
        }

        public bool AllowRestoreDialog()
        {
            return GetNextEnvironment() != null || _baseline != null;
        }

        private string GetCurrentEnvironmentType()
        {
            // load revision file for current environment
            var folder = GetEnvironmentFolder();
            if (folder != null)
            {
                // The file name must match exactly and case-sensitively, and the first match in
                // enumeration order wins.
                var current = folder.GetFiles().FirstOrDefault(x => _environmentNames.Contains(x.Name));
                if (current != null)
                {
                    return current.Name;
                }
            }

            return "local";
        }

        private DirectoryInfo GetEnvironmentFolder()
        {
            if (HttpContext.Current == null) return null;
            var rootFolder = new DirectoryInfo(HttpContext.Current.Server.MapPath("~/"));
            // The folder is looked for in the parent of the site root, so outside a request this
            // returns null and the type is local.
            return rootFolder.Parent?.GetDirectories("environment").FirstOrDefault();
        }

        public string ProjectNameToAlias(string projectName)
        {
            if (projectName == null) { return null; }

            var re = new Regex("[^a-zA-Z0-9 -]");
            var normalizedName = projectName.ToLowerInvariant()
                .Replace("æ", "ae")
                .Replace("ø", "oe")
                .Replace("å", "aa");
            // Example: "Blåbær Søt!" becomes "blaabaer soet!", then "blaabaer soet-", then
            // "blaabaer-soet-".
            var clean = re.Replace(normalizedName, "-")
                .Replace(" ", "-");

            if (clean.Length >= 63)
            {
                // Truncation happens before trimming and collapsing, so the result can be shorter
                // than 63 characters.
                clean = clean.Substring(0, 63);
            }

            //remove left and right dash, if any
            clean = clean.Trim('-');

            //removing multiple dashes in a row
            clean = Regex.Replace(clean, @"(-)\1{1,}", "$1");

            return clean;
        }
    }
}
