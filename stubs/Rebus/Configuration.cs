// Replacement of the Rebus 0.x fluent configuration (not served): only the calls that
// MessagingService makes.
using System;
using Rebus.Transports.Msmq;

namespace Rebus.Configuration
{
    /// <summary>
    /// Holds the bus that the configuration creates.
    /// </summary>
    public class BuiltinContainerAdapter : IDisposable
    {
        public IBus Bus { get; internal set; }

        public void Dispose()
        {
            if (Bus != null)
                Bus.Dispose();
        }
    }

    public static class Configure
    {
        public static RebusConfigurer With(BuiltinContainerAdapter adapter)
        {
            return new RebusConfigurer(adapter);
        }
    }

    public class RebusConfigurer
    {
        private readonly BuiltinContainerAdapter _adapter;
        private readonly SerializationConfigurer _serialization = new SerializationConfigurer();
        private readonly TransportConfigurer _transport = new TransportConfigurer();
        private readonly MessageOwnershipConfigurer _ownership = new MessageOwnershipConfigurer();

        public RebusConfigurer(BuiltinContainerAdapter adapter)
        {
            _adapter = adapter;
        }

        public RebusConfigurer Logging(Action<LoggingConfigurer> configure)
        {
            configure(new LoggingConfigurer());
            return this;
        }

        public RebusConfigurer Serialization(Action<SerializationConfigurer> configure)
        {
            configure(_serialization);
            return this;
        }

        public RebusConfigurer Transport(Action<TransportConfigurer> configure)
        {
            configure(_transport);
            return this;
        }

        public RebusConfigurer MessageOwnership(Action<MessageOwnershipConfigurer> configure)
        {
            configure(_ownership);
            return this;
        }

        public RebusConfigurer Subscriptions(Action<SubscriptionsConfigurer> configure)
        {
            configure(new SubscriptionsConfigurer());
            return this;
        }

        public IStartableBus CreateBus()
        {
            // This stub builds only a one-way client bus and throws for any other transport. Rebus
            // itself also builds buses that receive from an input queue.
            if (!_transport.OneWayClient)
                throw new InvalidOperationException("Only the one-way client transport is available");
            if (_ownership.Ownership == null)
                throw new InvalidOperationException("No message ownership was configured");
            return new StartableBus(_adapter, new FolderQueueBus(_ownership.Ownership, _serialization.NameResolver));
        }
    }

    public interface IStartableBus
    {
        IBus Start();
    }

    internal class StartableBus : IStartableBus
    {
        private readonly BuiltinContainerAdapter _adapter;
        private readonly IBus _bus;

        public StartableBus(BuiltinContainerAdapter adapter, IBus bus)
        {
            _adapter = adapter;
            _bus = bus;
        }

        public IBus Start()
        {
            _adapter.Bus = _bus;
            return _bus;
        }
    }

    public class LoggingConfigurer
    {
    }

    public class SerializationConfigurer
    {
        public Func<Type, TypeDescriptor> NameResolver { get; internal set; }
    }

    public class TransportConfigurer
    {
        public bool OneWayClient { get; internal set; }
    }

    public class MessageOwnershipConfigurer
    {
        public IDetermineMessageOwnership Ownership { get; private set; }

        public void Use(IDetermineMessageOwnership ownership)
        {
            Ownership = ownership;
        }
    }

    /// <summary>
    /// A one-way client subscribes to nothing, so the store is only chosen.
    /// </summary>
    public class SubscriptionsConfigurer
    {
        /// <summary>
        /// This stub sets up nothing, whereas Rebus registers in-memory subscription storage here.
        /// </summary>
        public void StoreInMemory()
        {
        }
    }

    /// <summary>
    /// The type name and assembly name written into a message's type header.
    /// </summary>
    public class TypeDescriptor
    {
        public TypeDescriptor(string assemblyName, string typeName)
        {
            AssemblyName = assemblyName;
            TypeName = typeName;
        }

        public string AssemblyName { get; private set; }
        public string TypeName { get; private set; }
    }
}

namespace Rebus.Logging
{
    using Rebus.Configuration;

    public static class LoggingConfigurationExtensions
    {
        /// <summary>
        /// The bus logs nothing.
        /// </summary>
        public static void None(this LoggingConfigurer configurer)
        {
        }
    }
}

namespace Rebus.Serialization.Json
{
    using Rebus.Configuration;

    public static class JsonConfigurationExtensions
    {
        public static JsonSerializerOptions UseJsonSerializer(this SerializationConfigurer configurer)
        {
            return new JsonSerializerOptions(configurer);
        }
    }

    public class JsonSerializerOptions
    {
        private readonly SerializationConfigurer _configurer;

        public JsonSerializerOptions(SerializationConfigurer configurer)
        {
            _configurer = configurer;
        }

        /// <summary>
        /// The resolver names a message's type; where it returns null, the type's own names are used.
        /// </summary>
        public JsonSerializerOptions AddNameResolver(Func<Type, TypeDescriptor> resolver)
        {
            _configurer.NameResolver = resolver;
            return this;
        }
    }
}
