using Telvevan.Core.Data;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Plugin
{
    /// <summary>
    /// Implementations may also implement IPluginMetaDataProvider to register without explicit
    /// metadata.
    /// </summary>
    public interface IPlugin
    {
        /// <summary>
        /// Method invoked when the server detects an event that should launch the plugin
        /// </summary>
        /// <param name="context">The data object.</param>
        /// <param name="callback">A callback action.</param>
        Task OnExecute(PluginContext context, Action<object> callback);
    }

    /// <summary>
    /// Both execute methods skip plugins the current user cannot access. A callback passed here
    /// overrides the one in the plugin's metadata.
    /// </summary>
    public interface IPluginManager
    {
        Task ExecuteFirstEventType(PluginEventType eventType, Exam exam, Action<object> callback = null, IDictionary<string, object> parameters = null);
        Task ExecuteEventType(PluginEventType eventType, Exam exam = null, Action<object> callback = null, IDictionary<string, object> parameters = null);
        void RegisterPlugin(IPlugin plugin, PluginMetaData metaData = null);

        int Count { get; }
    }
}
