using System;

namespace Telvevan.FibroViewLite.Desktop.Command
{
    public static class PipeExtensions
    {
        /// <summary>
        /// Passes a value to a function, so a conversion can follow a null-conditional chain:
        /// items?.Select(..)?.Pipe(s => string.Join(",", s)).
        /// </summary>
        public static TResult Pipe<T, TResult>(this T value, Func<T, TResult> func)
        {
            return func(value);
        }
    }
}
