/*
 * Combines several resource filters into one that accepts an item when any inner filter accepts
 * it. An empty set accepts nothing, because Any over no elements is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telvevan.Core.Embed
{
    internal class AnyCompositeResourceFilter : IResourceFilter
    {
        private readonly IEnumerable<IResourceFilter> resourceFilters;

        public AnyCompositeResourceFilter(IEnumerable<IResourceFilter> resourceFilters)
        {
            this.resourceFilters = resourceFilters
                ?? throw new ArgumentNullException(nameof(resourceFilters));
        }

        public bool Include(ResourceItem item)
        {
            return resourceFilters.Any(f => f.Include(item));
        }
    }
}
