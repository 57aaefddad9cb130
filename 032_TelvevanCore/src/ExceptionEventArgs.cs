/*
 * Carries a sequence of exceptions to event handlers. The sequence is stored as given and can be
 * set only through the constructor.
 */
using System;
using System.Collections.Generic;

namespace Telvevan.Core
{
    public class ExceptionEventArgs: EventArgs
    {
        private IEnumerable<Exception> _errors;

        public ExceptionEventArgs(IEnumerable<Exception> errors)
        {
            Errors = errors;
        }

        public IEnumerable<Exception> Errors { get => _errors; private set => _errors = value; }
    }
}
