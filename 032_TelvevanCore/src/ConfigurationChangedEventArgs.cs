/*
 * Carries the names of the keys that a configuration change added, changed and removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telvevan.Core
{
    public class ConfigurationChangedEventArgs : EventArgs
    {
        public IEnumerable<string> Added { get; private set; }
        public IEnumerable<string> Changed { get; private set; }
        public IEnumerable<string> Removed { get; private set; }

        public ConfigurationChangedEventArgs(IEnumerable<string> added, IEnumerable<string> changed, IEnumerable<string> removed)
        {
            // Null arguments become empty sequences, so handlers can enumerate all three without
            // null checks.
            Added = added ?? Enumerable.Empty<string>();
            Changed = changed ?? Enumerable.Empty<string>();
            Removed = removed ?? Enumerable.Empty<string>();
        }
    }
}
