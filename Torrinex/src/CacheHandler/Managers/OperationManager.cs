/*
 * Retries a delegate a fixed number of times, sleeping between failed attempts and rethrowing the
 * last exception. The Action overload wraps the call in a Func that returns null.
 */
using System;
using System.Threading;

namespace Torrinex.CacheHandler.Managers
{
    /// <summary>
    /// This is used for attempting multiple retries on file deployment
    /// </summary>
    internal static class OperationManager
    {
        private const int DefaultRetries = 3;
        private const int DefaultDelayBeforeRetry = 250;

        public static void Attempt(Action action, int retries = DefaultRetries, int delayBeforeRetry = DefaultDelayBeforeRetry)
        {
            Attempt<object>(() =>
            {
                action();

                return null;
            }, retries, delayBeforeRetry);
        }

        public static T Attempt<T>(Func<T> action, int retries = DefaultRetries, int delayBeforeRetry = DefaultDelayBeforeRetry)
        {
            var result = default(T);

            // With the defaults, three failures run as follows: retries becomes 2 and it sleeps
            // 250 ms, retries becomes 1 and it sleeps again, retries becomes 0 and it rethrows.
            // That is three attempts and about 500 ms of waiting. If retries starts at zero or
            // below, the action never runs and default(T) is returned.
            while (retries > 0)
            {
                try
                {
                    result = action();

                    break;
                }
                catch
                {
                    retries--;

                    if (retries == 0)
                    {
                        throw;
                    }
                }

                Thread.Sleep(delayBeforeRetry);
            }

            return result;
        }
    }
}
