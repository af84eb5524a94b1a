/*
 * Lazily creates one UmbracoDatabase per thread from the connection string and provider name given
 * at construction, and returns that same instance on each later CreateDatabase call on that
 * thread.
 */
using System;
using Umbraco.Core.Persistence;

namespace Torrinex.CacheHandler.Managers
{
    internal class CourierDatabaseFactory : IDatabaseFactory, IDisposable
    {
        private readonly string _connectionString;
        private readonly string _providerName;

        /// <summary>
        /// Each thread sees its own copy of this field.
        /// </summary>
        [ThreadStatic]
        private static volatile UmbracoDatabase _nonHttpInstance;
        private static readonly object Locker = new object();

        public CourierDatabaseFactory(string connectionString, string providerName)
        {
            _connectionString = connectionString;
            _providerName = providerName;
        }

        public void Dispose()
        {
            // Disposes only the calling thread's instance.
            _nonHttpInstance?.Dispose();
        }

        public UmbracoDatabase CreateDatabase()
        {
            lock(Locker)
            {
                if (_nonHttpInstance == null)
                {
                    _nonHttpInstance = new UmbracoDatabase(_connectionString, _providerName);
                }
            }
            return _nonHttpInstance;
        }
    }
}
