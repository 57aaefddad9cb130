/*
 * Accepts a resource item whose folder chain begins with a given folder path. The constructor
 * splits the path into segments, and Include compares them position by position.
 */
using System;
using System.Linq;

namespace Telvevan.Core.Embed
{
    internal class FolderResourceFilter : IResourceFilter
    {
        private string folder;
        private string[] multiFolders;

        public FolderResourceFilter(string folder)
        {
            this.folder = folder;
            this.multiFolders = folder?
                .Split(new[] { ".", @"\", "/" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => char.IsDigit(x[0]) ? "_" + x : x).ToArray();
        }

        public bool Include(ResourceItem item)
        {
            if (item == null || item.Folders.Count() <= 0)
            {
                return false;
            }
            if (multiFolders?.Length > 0)
            {
                bool valid = true;
                for (int i = 0; i < multiFolders.Length; i++)
                {
                    // Checks only the first multiFolders.Length folders, so deeper items still
                    // match. A missing position yields null and fails.
                    valid &= item.Folders.ElementAtOrDefault(i) == multiFolders[i];
                }
                return valid;
            }
            return item.Folders.FirstOrDefault() == folder;
        }
    }
}
