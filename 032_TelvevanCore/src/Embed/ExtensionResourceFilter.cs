/*
 * Accepts a resource item whose short name ends with the given extension, using a case-sensitive
 * string.EndsWith. A null item is rejected.
 */
using System;

namespace Telvevan.Core.Embed
{
    internal class ExtensionResourceFilter : IResourceFilter
    {
        private string extension;

        public ExtensionResourceFilter(string extension)
        {
            this.extension = extension;
        }

        public bool Include(ResourceItem item)
        {
            if (item == null)
            {
                return false;
            }
            return item.Name.EndsWith(extension);
        }
    }
}
