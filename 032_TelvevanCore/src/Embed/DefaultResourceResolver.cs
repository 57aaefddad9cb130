/*
 * Splits a manifest resource name on a separator into a short name and a folder chain, and
 * supplies a root taken from a configured namespace. GetFolders calls GetResourceName to learn
 * which tail to drop. The constructor routes the namespace through SetNamespace, so it is not
 * blank after construction.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Telvevan.Core.Embed
{
    public class DefaultResourceResolver : IResourceResolver
    {
        protected readonly string separator;
        protected string @namespace;

        public void SetNamespace(string @namespace)
        {
            // Blank namespaces are rejected, so GetFolders always has a prefix to strip.
            if (string.IsNullOrWhiteSpace(@namespace))
            {
                throw new ArgumentNullException(@namespace);
            }
            this.@namespace = @namespace;
        }

        public DefaultResourceResolver(string separator, string @namespace)
        {
            if (string.IsNullOrWhiteSpace(separator))
            {
                throw new ArgumentNullException(separator);
            }
            this.separator = separator;
            SetNamespace(@namespace);
        }

        public virtual string GetResourceName(Assembly assembly, string resourcePath)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }

            if (string.IsNullOrWhiteSpace(resourcePath))
            {
                return null;
            }

            // The name is everything after the position PenultimateIndexOf reports. When that is
            // -1 the path yields no name, and EmbedBuilder.Retrieve skips such resources.
            var i = resourcePath.PenultimateIndexOf(separator);
            if (i != -1)
            {
                return resourcePath.Substring(i + 1);
            }

            return null;
        }

        public virtual IEnumerable<string> GetFolders(Assembly assembly, string resourcePath)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }

            if (string.IsNullOrWhiteSpace(resourcePath))
            {
                return null;
            }

            var resourceName = GetResourceName(assembly, resourcePath);
            // Removes the namespace prefix and the resolved name, then splits the middle on the
            // separator, dropping the empty pieces that leading and trailing separators leave.
            return resourcePath.TrimStart(@namespace)
                .TrimEnd(resourceName)
                .Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
        }

        public virtual string GetRoot(Assembly assembly)
        {
            // The namespace wins. The assembly's simple name is used only when the field is null,
            // and the method throws when that is unavailable too.
            return @namespace ?? assembly?.GetName()?.Name
                ?? throw new ArgumentNullException(nameof(assembly));
        }
    }
}
