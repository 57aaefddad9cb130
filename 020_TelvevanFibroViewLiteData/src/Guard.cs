/*
 * Argument checks that throw ArgumentNullException. The string overload also rejects empty
 * strings, and any argument typed as string uses that overload.
 */
using System;

namespace Telvevan.FibroViewLite.Data
{
    public class Guard
    {
        public static void NotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        public static void NotNull(string value, string name)
        {
            if(string.IsNullOrEmpty(value))
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}
