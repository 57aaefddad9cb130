/*
 * Lets a task run unawaited while still observing failure: if it faults, its base exception is
 * logged, written to the console and marked handled.
 */
using System;
using System.Threading.Tasks;

namespace Telvevan.Core
{
    public static class TaskExtension
    {
        public static void Forget(this Task t, ILogger log = null) {
            t.ContinueWith(tt => {
                var ex = tt.Exception?.GetBaseException();
                if (ex != null) {
                    log?.Error(ex);
                    Console.WriteLine(ex);
                }
                tt.Exception?.Handle(e => true);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
