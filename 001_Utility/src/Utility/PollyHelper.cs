/*
 * Runs a function under a Polly wait-and-retry policy that handles only T2 exceptions and waits a
 * fixed delay in milliseconds. On success it returns the result. On failure it returns default(T1)
 * and reports the error through lastException.
 */
using System;
using Polly;

namespace Utility
{
    
    public static class PollyHelper
    {

        public static T1 SyncroExecute<T1, T2>(Func<T1> myMethod, int retryCount, int delay, out T2 lastException) where T2 : Exception
        {
            lastException = null;
            T2 ex = null;
            PolicyResult<T1> result = Policy.Handle<T2>().WaitAndRetry(retryCount, i =>
                                           TimeSpan.FromMilliseconds(delay), (exception, timeSpan, currentRetryCount, context) =>
                                           {
                                               ex = (T2)exception;
                                           }
                                      ).ExecuteAndCapture(myMethod);

            if (result.Outcome == OutcomeType.Successful)
                return result.Result;

            // If the final exception is not a T2, the last retried T2 is reported instead, and
            // that is null when no retry took place.
            if (result.FinalException is T2)
                lastException = (T2)result.FinalException;
            else
                lastException = ex;
            return default(T1);
        }

    }
}
