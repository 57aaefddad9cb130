/*
 * Tree node built by RetrieveAsHierarchy. It passes no folder list to ResourceItem, reports its
 * children's names as Folders, and counts as a file only while it has no children. Children is
 * created on first access, so a node always has a list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Telvevan.Core.Embed
{
    public class HierarchicalResourceItem : ResourceItem
    {
        private List<HierarchicalResourceItem> children;

        internal HierarchicalResourceItem(Assembly assembly,
            string resourcePath, string resourceName,
            HierarchicalResourceItem parent, string root = null)
            : base(assembly, resourcePath, null, resourceName, root)
        {
            Parent = parent;
        }

        public HierarchicalResourceItem Parent { get; private set; }

        public override IEnumerable<string> Folders => Children.Select(c => c.Name);

        public List<HierarchicalResourceItem> Children =>
            children ?? (children = new List<HierarchicalResourceItem>());

        public override bool IsFile => Children.Count == 0;
    }
}
