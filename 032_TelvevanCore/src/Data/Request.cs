/*
 * A query request stored as a dynamic key/value object. Typed properties read and write the
 * lowercase keys from, to, skip, take, orderby and orderbytype, and Add writes any other key path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telvevan.Core.Data
{
    public class Request : DynamicObject
    {
        public Request(IDictionary<string, object> value=null):base(value)
        {
        }

        public void Add<T>(KeyPath key, T value)
        {
            base.SetValue(key, value);
        }

        /// <summary>
        /// Gives the base class a Request built over the given dictionary when it clones, so the
        /// copy keeps these typed properties.
        /// </summary>
        protected override object CloneInternal(IDictionary<string, object> value)
        {
            return new Request(value);
        }

        /// <summary>
        /// DateTime
        /// </summary>
        public DateTime? From {
            get { return GetValue<DateTime?>("from"); }
            set { SetValue<DateTime?>("from", value); }
        }
        /// <summary>
        /// DateTime
        /// </summary>
        public DateTime? To
        {
            get { return GetValue<DateTime?>("to"); }
            set { SetValue<DateTime?>("to", value); }
        }

        /// <summary>
        /// Skip and Take read through GetValue&lt;int&gt;, so their value when the key is absent
        /// comes from the base class.
        /// </summary>
        public int Skip
        {
            get { return GetValue<int>("skip"); }
            set { SetValue<int>("skip",value); }
        }

        public int Take
        {
            get { return GetValue<int>("take"); }
            set { SetValue<int>("take", value); }
        }

        public string OrderBy
        {
            get { return GetStringValue("orderby"); }
            set { SetValue<string>("orderby", value); }
        }

        public string OrderByType
        {
            get { return GetStringValue("orderbytype"); }
            set { SetValue<string>("orderbytype", value); }
        }
    }
}
