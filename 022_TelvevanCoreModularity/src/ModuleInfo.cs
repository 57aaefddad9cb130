/*
 * Describes a module; ModuleManager reads a list of these from module.json and loads each Location
 * as an assembly path.
 */
using System;

namespace Telvevan.Core.Modularity
{
    public class ModuleInfo
    {
        public string Id { get; set; }
        public int Version { get; set; }
        public string Description { get; set; }
        public ModuleType Type { get; set; }
        public string[] Dependency { get; set; }
        public string Location { get; set; }

    }
}
