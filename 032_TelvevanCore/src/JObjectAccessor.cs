/*
 * Wraps a Json.NET token as a dynamic object, so JSON members can be read with member syntax. Each
 * member access looks the property up by name and converts the result. Scalars become their CLR
 * values, arrays become lists converted item by item, and anything else is wrapped in a new
 * accessor so that access can chain.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace Telvevan.Core
{
    public class JObjectAccessor : System.Dynamic.DynamicObject
    {
        private JToken obj;

        public JObjectAccessor(JToken obj)
        {
            this.obj = obj;
        }

        /// <summary>
        /// Returning false makes the dynamic binder raise a runtime binder error, for a missing
        /// member as well as for a null wrapped token; members can only be read.
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = null;
            if (obj == null)
            {
                return false;
            }
            var value = obj[binder.Name];
            // A missing property gives null and fails, while a JSON null is a JValue and succeeds
            // with a null result.
            if (value == null)
            {
                return false;
            }
            result = Populate(value);
            return true;
        }

        private object Populate(JToken token)
        {
            // JValue also covers JSON null, which yields null.
            if (token is JValue v)
            {
                return v.Value;
            }
            else if (token.Type == JTokenType.Array)
            {
                var result = new List<object>();
                // Example: [1,[2,3]] becomes a list holding long 1 and a nested list of long 2 and
                // long 3.
                foreach (JToken child in token as JArray)
                {
                    result.Add(Populate(child));
                }
                return result;
            }

            // Objects and any other non-scalar, non-array tokens are wrapped, so further member
            // access keeps working.
            return new JObjectAccessor(token);


        }
    }
}
