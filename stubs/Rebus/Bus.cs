// Replacement of the Rebus 0.x bus (not served): only the members that MessagingService calls.
using System;

namespace Rebus
{
    /// <summary>
    /// Names the queue that a message type is sent to.
    /// </summary>
    public interface IDetermineMessageOwnership
    {
        string GetEndpointFor(Type messageType);
    }

    /// <summary>
    /// A started bus; Send puts the message into the queue that the ownership names.
    /// </summary>
    public interface IBus : IDisposable
    {
        void Send(object message);
    }
}
