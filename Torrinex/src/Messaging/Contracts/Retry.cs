/*
 * Calls an action until it returns, at most retryCount times, sleeping retryInterval after each
 * throw. The void overload wraps its action to return null and reuses the same loop.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Torrinex.Messaging.Contracts
{
    internal static class Retry
    {
        public static void Do(Action action, TimeSpan retryInterval, int retryCount = 3)
        {
            Do<object>(() =>
            {
                action();
                return null;
            }, retryInterval, retryCount);
        }

        public static T Do<T>(Func<T> action, TimeSpan retryInterval, int retryCount = 3)
        {
            var exceptions = new List<Exception>();

            for (int retry = 0; retry < retryCount; retry++)
            {
                try
                {
                    return action();
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                    Thread.Sleep(retryInterval);
                }
            }
            // If retryCount is zero or less, the action never runs and the thrown
            // AggregateException is empty.
            throw new AggregateException(exceptions);
        }
    }
}
