/*
 * Runs tasks keyed by a string and refuses a new task while one with the same key is registered.
 * When a registered task finishes, successfully or not, its key is removed, then the OnCompleted
 * event fires, then the per-call callback runs, in that order.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.Core
{
    public class TaskQueue
    {
        private readonly IDictionary<string, Task> _tasks = new Dictionary<string, Task>();

        public event System.EventHandler<string> OnCompleted;

        public void Enqueue(string state, Task task, System.Action<string> onCompleted) {
            var added = false;
            lock (_tasks) {
                // A duplicate key makes Enqueue return without starting the given task or calling
                // its callback.
                if (!InQueue(state)) {
                    _tasks.Add(state, task);
                    added = true;
                }
            }
            if (added) {
                Task.Factory.StartNew(async () => {
                    // Tasks already started elsewhere are not started again; only tasks still in
                    // the Created state get Start.
                    if (task.Status == TaskStatus.Created) {
                        task.Start();
                    }
                    await task.ContinueWith((t) => {
                        Dequeue(state);
                    }).ContinueWith((t) => {
                        OnCompleted?.Invoke(this, state);
                    }).ContinueWith((t) => {
                        onCompleted?.Invoke(state);
                    });
                });
            }
        }
        public bool InQueue(string state) {
            return _tasks.ContainsKey(state);
        }

        public void Dequeue(string state) {
            lock (_tasks) {
                if (InQueue(state)) {
                    _tasks[state] = null;
                    _tasks.Remove(state);
                }
            }
        }
    }
}
