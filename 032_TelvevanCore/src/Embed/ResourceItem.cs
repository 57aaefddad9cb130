/*
 * Describes one embedded resource in an assembly and reads it. The manifest resource name is Root
 * and Path joined with a dot, and AsStream and AsString open that resource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;


namespace Telvevan.Core.Embed
{
    public class ResourceItem
    {
        private const string Separator = ".";
        private IEnumerable<string> folders;
        internal ResourceItem(Assembly assembly, string resourcePath, IEnumerable<string> folders, string resourceName, string root = null )
        {
            Assembly = assembly ?? throw new ArgumentNullException("assembly");
            Path = resourcePath;
            Name = resourceName;
            Folders = folders;
            // Without a root, the assembly's simple name is used. For example, Root "MyLib" and
            // Path "web.index.html" name the resource "MyLib.web.index.html".
            Root = root ?? Assembly.GetName().Name;
        }
        public Assembly Assembly { get; private set; }
        // Assembly[.Rootfolder].path|filename
        public string Root { get; private set; }// Asmebly Name or Folder
        public virtual bool IsFile { get { return true; } }
        public string Path { get; private set; }
        public virtual IEnumerable<string> Folders
        {
            get
            {
                // A null folder list is replaced by an empty sequence and kept, so callers never
                // get null.
                return folders ?? (folders = Enumerable.Empty<string>());
            }
            private set
            {
                folders = value;
            }
        }
        public string Name { get; private set; }
        public string AsString()
        {
            using (var s = AsStream())
            {
                // GetManifestResourceStream returns null for an unknown name, which AsString
                // passes on as null.
                if (s != null)
                {
                    using (var reader = new StreamReader(s))
                        return reader.ReadToEnd();
                }
            }
            return null;
        }
        public Stream AsStream()
        {
            var value = string.Join(Separator, new[] { Root, Path });
            return Assembly.GetManifestResourceStream(value);
        }
        public override string ToString()
        {
            // Returns the object default, which is the type's full name, not the resource path.
            return base.ToString();
        }
    }
}
