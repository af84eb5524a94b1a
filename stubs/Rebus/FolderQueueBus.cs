// Replacement of the Rebus 0.x MSMQ one-way client transport (not served): each queue is a folder
// under the queue root, and each message one JSON file in it, named so that they sort in send order.
using System;
using System.Configuration;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rebus.Configuration;

namespace Rebus.Transports.Msmq
{
    /// <summary>
    /// The bus that a one-way client gets: it only sends.
    /// </summary>
    public class FolderQueueBus : IBus
    {
        /// <summary>
        /// The appSettings key, then the environment variable, that name the root of the queue
        /// folders; a relative path is below the application's base folder.
        /// </summary>
        public const string QueueRootSetting = "RebusQueueRoot";

        private static long _sequence;
        private readonly IDetermineMessageOwnership _ownership;
        private readonly Func<Type, TypeDescriptor> _nameResolver;

        public FolderQueueBus(IDetermineMessageOwnership ownership, Func<Type, TypeDescriptor> nameResolver)
        {
            _ownership = ownership;
            _nameResolver = nameResolver;
        }

        public static string QueueRoot
        {
            get
            {
                var root = ConfigurationManager.AppSettings[QueueRootSetting]
                           ?? Environment.GetEnvironmentVariable(QueueRootSetting)
                           ?? Path.Combine(Path.GetTempPath(), "rebus-queues");
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, root);
            }
        }

        public void Send(object message)
        {
            var type = message.GetType();
            var queue = _ownership.GetEndpointFor(type);
            var descriptor = (_nameResolver == null ? null : _nameResolver(type))
                             ?? new TypeDescriptor(type.Assembly.GetName().Name, type.FullName);
            var id = Guid.NewGuid();

            var envelope = new JObject
            {
                ["Headers"] = new JObject
                {
                    ["rebus-msg-id"] = id.ToString(),
                    ["rebus-msg-type"] = descriptor.TypeName + ", " + descriptor.AssemblyName,
                    ["rebus-content-type"] = "text/json"
                },
                ["Body"] = JObject.FromObject(message)
            };

            var folder = Path.Combine(QueueRoot, queue);
            Directory.CreateDirectory(folder);
            var name = string.Format("{0:D19}-{1:D10}-{2}.json", DateTime.UtcNow.Ticks, Interlocked.Increment(ref _sequence), id);
            var temp = Path.Combine(folder, name + ".tmp");
            File.WriteAllText(temp, envelope.ToString(Formatting.Indented));
            File.Move(temp, Path.Combine(folder, name));
        }

        public void Dispose()
        {
        }
    }

    public static class MsmqConfigurationExtensions
    {
        /// <summary>
        /// A client that sends without an input queue of its own.
        /// </summary>
        public static void UseMsmqInOneWayClientMode(this TransportConfigurer configurer)
        {
            configurer.OneWayClient = true;
        }
    }
}
