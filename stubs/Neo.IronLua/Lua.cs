// Stand-in for Neo.IronLua (not served by any registry): Lua creates script environments; each LuaGlobal is an NLua
// state whose globals are set through the indexer, and DoChunk runs a chunk in it and returns its values.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Neo.IronLua
{
    public class Lua : IDisposable
    {
        private readonly List<LuaGlobal> _environments = new List<LuaGlobal>();

        public LuaGlobal CreateEnvironment()
        {
            var env = new LuaGlobal();
            _environments.Add(env);
            return env;
        }

        public void Dispose()
        {
            foreach (var env in _environments)
                env.Dispose();
            _environments.Clear();
        }
    }

    public class LuaGlobal : IDisposable
    {
        private readonly NLua.Lua _state = new NLua.Lua();

        internal LuaGlobal()
        {
        }

        public object this[string name]
        {
            get => _state[name];
            set => _state[name] = value;
        }

        /// <summary>
        /// Runs the code; each argument is set as a global of its name first. chunkName names the chunk in
        /// error messages.
        /// </summary>
        public LuaResult DoChunk(string code, string chunkName, params KeyValuePair<string, object>[] args)
        {
            if (args != null)
                foreach (var arg in args)
                    _state[arg.Key] = arg.Value;
            return new LuaResult(_state.DoString(code ?? string.Empty, chunkName ?? "chunk") ?? new object[0]);
        }

        public void Dispose()
        {
            _state.Dispose();
        }
    }

    /// <summary>The values a chunk returned; an index past the last value gives null.</summary>
    public class LuaResult : IEnumerable<object>
    {
        private readonly object[] _values;

        public LuaResult(object[] values)
        {
            _values = values ?? new object[0];
        }

        public object this[int index] => index >= 0 && index < _values.Length ? _values[index] : null;

        public int Count => _values.Length;

        public object[] Values => (object[])_values.Clone();

        public IEnumerator<object> GetEnumerator() => ((IEnumerable<object>)_values).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _values.GetEnumerator();

        public static implicit operator object[](LuaResult result) => result?.Values;
    }
}
