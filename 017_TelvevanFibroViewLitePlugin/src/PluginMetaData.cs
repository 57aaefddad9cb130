/*
 * Describes a registered plugin: the event bits it answers, the ACL it needs, its run order (lower
 * runs first) and a fallback callback.
 */
using Telvevan.Core.Acl;
using System;

namespace Telvevan.FibroViewLite.Plugin
{
    public class PluginMetaData
    {
        public string ID { get; set; }
        public bool Enabled { get; set; }
        public int Order { get; set; } = 99;
        public string Name { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }
        public Action<object> Callback { get; set; }
        public PluginEventType EventType { get; set; }
        public AclEnum Acl { get; set; }
    }
}
