/*
 * A query request whose typed properties (date range, paging, sort column and direction) read and
 * write lowercase string keys in the key/value store of the DynamicObject base class. Add writes a
 * value under any KeyPath. CloneInternal makes copies created by the base class stay Request
 * instances, so the typed properties still work on them.
 */
using Telvevan.Core;
using System;
using System.Collections.Generic;

namespace Telvevan.FibroViewLite.Data
{    
    public class Request : DynamicObject
    {
        public void Add<T>(KeyPath key, T value)
        {
            base.SetValue(key, value);
        }

        public Request(IDictionary<string, object> value = null) : base(value)
        {}

        /// <summary>
        /// Wraps the copied dictionary in a new Request instead of a plain base instance.
        /// </summary>
        protected override object CloneInternal(IDictionary<string, object> value)
        {
            return new Request(value);
        }

        #region properties
        public DateTime? From
        {
            get { return GetValue<DateTime?>("from"); }
            set { SetValue("from", value); }
        }

        public DateTime? To
        {
            get { return GetValue<DateTime?>("to"); }
            set { SetValue("to", value); }
        }

        /// <summary>
        /// Gets or sets the skip.
        /// </summary>
        /// <value>The skip.</value>
        public int Skip
        {
            get { return GetValue<int>("skip"); }
            set { SetValue("skip", value); }
        }

        public int Take
        {
            get{ return GetValue<int>("take");}
            set{ SetValue("take",value); }
        }

        public string OrderBy
        {
            get { return GetStringValue("orderby"); }
            set { SetValue("orderby", value); }
        }

        public string OrderByType
        {
            get { return GetStringValue("orderbytype"); }
            set { SetValue("orderbytype", value); }
        }

        #endregion
    }
}
