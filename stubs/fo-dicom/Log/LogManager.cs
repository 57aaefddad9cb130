// Stand-in for fo-dicom 4 (Dicom.Core): the log manager the code selects (console output).
using System;

namespace Dicom.Log
{
    public abstract class LogManager
    {
        private static LogManager _implementation;

        public static void SetImplementation(LogManager implementation)
        {
            _implementation = implementation;
        }

        internal static void Info(string message) => _implementation?.Write(message);

        protected abstract void Write(string message);
    }

    public class ConsoleLogManager : LogManager
    {
        public static readonly LogManager Instance = new ConsoleLogManager();

        protected override void Write(string message) => Console.WriteLine(message);
    }
}
