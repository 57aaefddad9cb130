using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Desktop.Command
{
    /// <summary>
    /// Runs a task for every item, batchSize items at a time. Each item gets at most interval
    /// milliseconds (0 = no limit); after each batch the processor pauses sleep seconds. Progress is
    /// reported in percent after each batch; an item's exception goes to the error callback and the
    /// remaining items still run. Cancelling the token stops before the next batch.
    /// </summary>
    public class BatchTaskProcessor<T>
    {
        private readonly Func<T, Task> _func;
        private readonly int _batchSize;
        private readonly int _interval;
        private readonly int _sleep;
        private readonly Action<int> _progress;
        private readonly Action<Exception> _error;

        public BatchTaskProcessor(Func<T, Task> func, int batchSize, int interval, int sleep, Action<int> progress, Action<Exception> error)
        {
            _func = func;
            _batchSize = batchSize < 1 ? 1 : batchSize;
            _interval = interval;
            _sleep = sleep;
            _progress = progress;
            _error = error;
        }

        public async Task RunAsync(IEnumerable<T> items, CancellationToken token)
        {
            var list = items?.ToList() ?? new List<T>();
            var done = 0;
            for (var i = 0; i < list.Count; i += _batchSize)
            {
                if (token.IsCancellationRequested)
                    break;

                var batch = list.Skip(i).Take(_batchSize).Select(RunItem);
                await Task.WhenAll(batch);

                done += Math.Min(_batchSize, list.Count - i);
                _progress?.Invoke(done * 100 / list.Count);

                if (_sleep > 0 && done < list.Count && !token.IsCancellationRequested)
                    await Task.Delay(TimeSpan.FromSeconds(_sleep));
            }
        }

        private async Task RunItem(T item)
        {
            try
            {
                var task = _func(item);
                if (_interval > 0)
                {
                    var finished = await Task.WhenAny(task, Task.Delay(_interval));
                    if (finished != task)
                        throw new TimeoutException($"Batch item did not finish within {_interval} ms.");
                }
                await task;
            }
            catch (Exception ex)
            {
                _error?.Invoke(ex);
            }
        }
    }

    /// <summary>
    /// A BatchTaskProcessor whose task gives a result per item; RunAsync returns the results of the
    /// items that finished.
    /// </summary>
    public class BatchTaskProcessorResult<T, TResult>
    {
        private readonly Func<T, Task<TResult>> _func;
        private readonly int _batchSize;
        private readonly int _interval;
        private readonly int _sleep;
        private readonly Action<int> _progress;
        private readonly Action<Exception> _error;

        public BatchTaskProcessorResult(Func<T, Task<TResult>> func, int batchSize, int interval, int sleep, Action<int> progress, Action<Exception> error)
        {
            _func = func;
            _batchSize = batchSize;
            _interval = interval;
            _sleep = sleep;
            _progress = progress;
            _error = error;
        }

        public async Task<IList<TResult>> RunAsync(IEnumerable<T> items, CancellationToken token)
        {
            var results = new List<TResult>();
            await new BatchTaskProcessor<T>(async item =>
            {
                var result = await _func(item);
                lock (results)
                {
                    results.Add(result);
                }
            }, _batchSize, _interval, _sleep, _progress, _error).RunAsync(items, token);
            return results;
        }
    }

    /// <summary>
    /// A BatchTaskProcessor whose task also receives a context given to RunAsync (e.g. the target
    /// folder of an export).
    /// </summary>
    public class BatchTaskProcessorContext<T, TContext>
    {
        private readonly Func<T, TContext, Task> _func;
        private readonly int _batchSize;
        private readonly int _interval;
        private readonly int _sleep;
        private readonly Action<int> _progress;
        private readonly Action<Exception> _error;

        public BatchTaskProcessorContext(Func<T, TContext, Task> func, int batchSize, int interval, int sleep, Action<int> progress, Action<Exception> error)
        {
            _func = func;
            _batchSize = batchSize;
            _interval = interval;
            _sleep = sleep;
            _progress = progress;
            _error = error;
        }

        public Task RunAsync(IEnumerable<T> items, TContext context, CancellationToken token)
        {
            return new BatchTaskProcessor<T>(item => _func(item, context), _batchSize, _interval, _sleep, _progress, _error)
                .RunAsync(items, token);
        }
    }
}
