/*
 * Returns the text of embedded script resources for one database version. The constructor
 * configures an embed builder once, for an assembly, a root folder, an optional namespace and
 * optional extensions. GetScripts then reads the files in that version's subfolder.
 */
using Telvevan.Core.Embed;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Telvevan.Core.Data
{
    public class EmbedScriptProvider : IScriptProvider
    {
        private string _rootFolder;
        private IEmbedBuilder _embedBuilder;

        public EmbedScriptProvider(Assembly assembly, string rootFolder, string @namespace = null, params string[] extensions)
        {
            // The root folder is required because GetScripts builds every lookup path from it.
            _rootFolder = rootFolder ?? throw new ArgumentNullException("rootFolder");
            _embedBuilder = EmbedBuilder.FromAssembly(assembly).InFolder(rootFolder);
            if (!string.IsNullOrEmpty(@namespace))
            {
                _embedBuilder.WithNamespace(@namespace);
            }

            // An empty or null extensions array leaves the builder's extension filter unset.
            if (extensions != null && extensions.Any())
                _embedBuilder.WithExtensions(extensions);
        }

        public IEnumerable<string> GetScripts(int dbVersion)
        {
            // For rootFolder "Scripts" and dbVersion 3 this navigates to "Scripts/_3" and keeps
            // only file entries. If any step yields null, the null-conditionals cut the chain and
            // an empty sequence is returned.
            var processScripts = _embedBuilder.RetrieveAsHierarchy()
                .Navigate($"{_rootFolder}/_{dbVersion}")?.Children?
                .Where(r=>r.IsFile)?.Select(r=>r.AsString())?.ToList();
            return processScripts?? Enumerable.Empty<string>();
        }
    } 
}
