// Stand-in for Telerik.Reporting (not served by any registry): marks a static method as a user function that
// report expressions may call.
using System;

namespace Telerik.Reporting.Expressions
{
    [AttributeUsage(AttributeTargets.Method)]
    public class FunctionAttribute : Attribute
    {
        public string Category { get; set; }

        public string Namespace { get; set; }

        public string Description { get; set; }
    }
}
