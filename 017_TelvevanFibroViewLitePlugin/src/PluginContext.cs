/*
 * Bundles what a plugin gets when it runs: the exam, event type, parameters, and services for
 * logging, configuration, web access and workspace. The services are either resolved from a
 * container or passed in directly, depending on the constructor.
 */
using System.Collections.Generic;
using Telvevan.Core.Data;
using Telvevan.Core;

namespace Telvevan.FibroViewLite.Plugin
{
    public class PluginContext
    {
        /// <summary>
        /// Parameters stays null when none are passed, unlike the other constructor. Workspace is
        /// resolved from the container here too.
        /// </summary>
        public PluginContext(IServiceContainer container, Exam exam, PluginEventType eventType, IDictionary<string, object> parameters = null)
        {
            Container = container;
            Exam = exam;
            Log = container.Resolve<ILogger>();
            Configuration = container.Resolve<IConfiguration>();
            WebClient = container.Resolve<IWebClient>();
            Workspace = container.Resolve<IWorkspace>();
            EventType = eventType;
            Parameters = parameters;
        }

        /// <summary>
        /// Container and Workspace stay null here. Workspace can be assigned later through its
        /// public setter.
        /// </summary>
        public PluginContext(Exam exam, ILogger log, IConfiguration config, IWebClient webClient, PluginEventType eventType, IDictionary<string, object> parameters = null)

        {
            Exam = exam;
            Log = log;
            Configuration = config;
            WebClient = webClient;
            EventType = eventType;
            Parameters = parameters ?? new Dictionary<string, object>();
        }

        public virtual Exam Exam { get; private set; }
        public ILogger Log { get; private set; }
        public IConfiguration Configuration { get; private set; }
        public IWebClient WebClient { get; private set; }
        public PluginEventType EventType { get; private set; }
        public IDictionary<string, object> Parameters { get; private set; }
        public IServiceContainer Container { get; private set; }

        public IWorkspace Workspace { get; set; }
    }
}
