/*
 * Named string-to-string dictionary type that adds no members of its own.
 */
using System.Collections.Generic;

namespace Telvevan.Core.Data
{
    public class ParameterCollection : Dictionary<string, string>
    {
    }
}
