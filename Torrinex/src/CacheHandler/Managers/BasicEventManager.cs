/*
 * Thin manager whose shared instance is reached through ActivationManager, adding single-item
 * shortcuts for cache clearing and sending; each shortcut wraps one identifier in a one-element
 * list and forwards to the overload taking a list, so one id behaves exactly like a batch of one.
 */
using System.Collections.Generic;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Logging;
using Torrinex.CacheHandler.FileSystems;
using Torrinex.CacheHandler.Messaging;
using Torrinex.CacheHandler.Models;

namespace Torrinex.CacheHandler.Managers
{
    public class BasicEventManager : BaseEventManager
    {
        public static BasicEventManager GetBasicEventManager
        {
            get
            {
                return ActivationManager.BasicEventManager;
            }
        }
        /// <summary>
        /// Reads ActivationManager.MessagingService at the moment this instance is constructed.
        /// </summary>
        public BasicEventManager(IFileSystem fileSystem)
            : base(fileSystem, ActivationManager.MessagingService)
        {
        }
        public BasicEventManager(IFileSystem fileSystem, IMessagingService messagingService)
            : base(fileSystem, messagingService)
        {
        }

        protected void ClearCache<T>(ItemIdentifier id, string name) where T : Item
        {
            ClearCache<T>(new List<ItemIdentifier> { id }, name);
        }

        public void SendToCache<T>(ItemIdentifier id, string name) where T : Item
        {
            SendToCache<T>(new List<ItemIdentifier> { id }, name);
        }
    }
}
