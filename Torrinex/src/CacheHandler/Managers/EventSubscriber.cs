/*
 * Attaches non-public instance methods of an UmbracoEventManager to static events of other types,
 * by name, through reflection. Subscribe looks for the event first among public members and then
 * among static non-public ones. It checks that the event's delegate returns void, binds the named
 * manager method to the manager instance and calls the event's add accessor. The overloads that
 * take versions first check the current version against an inclusive minimum and an optional
 * exclusive maximum; outside that range they only log at debug level.
 */
using System;
using System.Reflection;
using Umbraco.Courier.Core.Extraction;
using Umbraco.Courier.Core.Logging;

namespace Torrinex.CacheHandler.Managers
{
    internal class EventSubscriber
    {
        private readonly UmbracoEventManager _eventManager;
        private readonly Version _currentVersion;

        public EventSubscriber(UmbracoEventManager eventManager, Version currentVersion)
        {
            _eventManager = eventManager;
            _currentVersion = currentVersion;
        }

        public void Subscribe(Type sourceType, string eventName, string methodName)
        {
            var isPrivate = false;
            var ev = sourceType.GetEvent(eventName);

            if (ev == null)
            {
                // Fallback for non-public static events; isPrivate then makes GetAddMethod return
                // the non-public add accessor.
                ev = sourceType.GetEvent(eventName, BindingFlags.Static | BindingFlags.NonPublic);
                isPrivate = true;

                if (ev == null)
                {
                    CourierLogHelper.Debug<EventSubscriber>(
                        string.Format("Subscription of '{0}' on event '{1}' in '{2}' was unsuccessful because the event was not found",
                        methodName, eventName, sourceType.FullName));
                    // A missing event is logged and ignored rather than thrown.
                    return;
                }
            }

            var handlerType = ev.EventHandlerType;
            var returnType = this.GetDelegateReturnType(handlerType);
            
            if (returnType != typeof(void))
            {
                throw new ApplicationException("Delegate has a return type.");
            }
            
            // The handler must be a non-public instance method on the manager whose signature fits
            // the event delegate, otherwise CreateDelegate throws.
            var method = _eventManager.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic);
            var eventhandler = Delegate.CreateDelegate(handlerType, _eventManager, method);
            var add = ev.GetAddMethod(isPrivate);
            // With a null target the add accessor is invoked as static, so only static events can
            // be subscribed this way.
            add.Invoke(null, new object[] { eventhandler });
        }

        public void Subscribe(Version minimumVersion, Type sourceType, string eventName, string methodName)
        {
            if (_currentVersion >= minimumVersion)
            {
                Subscribe(sourceType, eventName, methodName);
                return;
            }

            LogUnsubscribed(sourceType, eventName, string.Format("Current version '{0}' >= '{1}'", _currentVersion, minimumVersion));
        }

        public void Subscribe(Version minimumVersion, Version maximumVersion, Type sourceType, string eventName, string methodName)
        {
            // For example, a current version of 4.2 with minimum 4.0 and maximum 5.0 subscribes,
            // while 5.0 is excluded because the maximum is exclusive.
            if (_currentVersion >= minimumVersion && _currentVersion < maximumVersion)
            {
                Subscribe(sourceType, eventName, methodName);
                return;
            }

            LogUnsubscribed(sourceType, eventName, string.Format("Current version '{0}' >= '{1}' AND '{0}' < '{2}'", _currentVersion, minimumVersion, maximumVersion));
        }

        private Type GetDelegateReturnType(Type d)
        {
            // Delegate types derive directly from MulticastDelegate, and their Invoke method
            // carries the delegate's signature, so its return type is the delegate's return type.
            if (d.BaseType != typeof(MulticastDelegate))
                throw new ApplicationException("Not a delegate.");

            var invoke = d.GetMethod("Invoke");

            if (invoke == null)
                throw new ApplicationException("Not a delegate.");

            return invoke.ReturnType;
        }
        
        private void LogUnsubscribed(Type sourceType, string eventName, string filter)
        {
            CourierLogHelper.Debug<EventSubscriber>(string.Format("Event with name '{0}' in type '{1}' did not Subscribe, because it didn't match the version filter: {2}.", eventName, sourceType.FullName, filter));
        }
    }
}
