/*
 * Carries one text line to event handlers; the line is fixed at construction.
 */
using System;

namespace Telvevan.Core
{
    public class ESLoggerEventArgs: EventArgs
    {
        public string Line { get; }

        public ESLoggerEventArgs(string line)
        {
            Line = line;
        }
    }
}
