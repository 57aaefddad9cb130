/*
 * Declares a keyed configuration that can be saved, cloned, merged from another configuration or
 * set from a dictionary. It also carries a dirty flag, a timestamp, and events for saving and for
 * changes.
 */
using System;
using System.Collections.Generic;

namespace Telvevan.Core
{
    public interface IConfiguration : IDynamicObject
    {
        /// <summary>
        /// fire after configuration is saved
        /// </summary>
        event EventHandler Saved;


        void ApplyChanges(IConfiguration configuration);
        void Save();

        bool IsDirty { get; set; }

        void Set(IDictionary<string, object> values);

        event EventHandler<ConfigurationChangedEventArgs> Changed;

        IConfiguration Clone();

        System.DateTime Timestamp { get; }
    }

}
