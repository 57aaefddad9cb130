/*
 * Keeps plugins keyed by their metadata and runs those whose event flags and ACL match a raised
 * event. RegisterPlugin fills the dictionary. ExecuteEventType starts every match with one shared
 * context, while ExecuteFirstEventType runs only the match with the lowest Order. Each run goes
 * through Execute, which logs a plugin's exception instead of letting it reach the caller.
 */
using log4net;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Acl;
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;

namespace Telvevan.FibroViewLite.Plugin
{
    public class PluginManager : IPluginManager
    {
        private ILog _log;
        private IAclManager _aclManager;
        private IConfiguration _config;
        private IWebClient _webClient;
        IServiceContainer _container;

        public int Count { get => _dic.Count; }

        private IDictionary<PluginMetaData, IPlugin> _dic = new Dictionary<PluginMetaData, IPlugin>();
        /// <summary>
        /// Sets _container and _aclManager, which both execute methods use; the other constructor
        /// leaves them null.
        /// </summary>
        public PluginManager(IServiceContainer container)
        {
            _container = container;
            _log = _container.Resolve<ILog>();
            _aclManager = _container.Resolve<IAclManager>();
        }

        public PluginManager(ILog log, IConfiguration config, IWebClient webClient)
        {
            _log = log;
            _config = config;
            _webClient = webClient;
        }

        public void RegisterPlugin(IPlugin plugin, PluginMetaData metaData = null)
        {
            if (metaData == null)
            {
                if (plugin is IPluginMetaDataProvider p)
                {
                    metaData = p.Get();
                }
                else
                {
                    throw new ArgumentException("PluginMetaData need to be provided");
                }
            }
            // PluginMetaData does not override equality, so this catches the same metadata
            // instance registered twice, not two instances that share an ID.
            if (_dic.ContainsKey(metaData))
            {
                throw new ArgumentException("Plugin ID already registered");
            }
            _dic.Add(metaData, plugin);
        }

        async Task Execute(IPlugin plugin, PluginContext context, Action<object> callback)
        {
            try
            {
                await plugin.OnExecute(context, callback);
            }
            catch (Exception ex)
            {
                // Catching here keeps one failing plugin from faulting the Task.WhenAll in
                // ExecuteEventType.
                _log.Error(ex);
            }
        }

        /// <summary>
        /// Execute all plugins matching a specific event type
        /// </summary>
        public async Task ExecuteEventType(PluginEventType eventType, Exam exam = null, Action<object> callback = null, IDictionary<string, object> parameters = null)
        {
            var context = new PluginContext(_container, exam, eventType, parameters);
            // HasFlag needs every bit of the raised event in the plugin's flags. A plugin set to
            // Server | ExamArrived answers ExamArrived, BatchPrint (bit 13 plus Server) needs both
            // bits, and None matches every plugin. A caller's callback overrides each plugin's
            // own.
            await Task.WhenAll(_dic.Select(p => new { plugin = p.Value, meta = p.Key })
                .Where(p => p.meta.EventType.HasFlag(eventType))
                .Where(p => _aclManager.CanAccess(p.meta.Acl))
                .Select(p => Execute(p.plugin, context, callback ?? p.meta.Callback)));
        }

        /// <summary>
        /// Execute all plugins matching a specific event type in order and execute only the first one
        /// </summary>
        public async Task ExecuteFirstEventType(PluginEventType eventType, Exam exam, Action<object> callback = null, IDictionary<string, object> parameters = null)
        {
            var context = new PluginContext(_container, exam, eventType, parameters);
            // The lowest Order wins (99 unless set), and ties keep dictionary enumeration order.
            // When nothing matches, no plugin runs.
            var plugin = _dic.Select(p => new { plugin = p.Value, meta = p.Key })
                .Where(p => p.meta.EventType.HasFlag(eventType))
                .Where(p => _aclManager.CanAccess(p.meta.Acl))
                .OrderBy(p => p.meta.Order)
                .Select(p => new { plugin = p.plugin, callback = p.meta.Callback })
                .FirstOrDefault();
            if (plugin != null)
            {
                await Execute(plugin.plugin, context, callback ?? plugin.callback);
            }
        }
    }
}
