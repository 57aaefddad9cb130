/*
 * Returns script texts for a given database version number.
 */
using System.Collections.Generic;

namespace Telvevan.Core.Data
{
    public interface IScriptProvider
    {
        IEnumerable<string> GetScripts(int dbVersion);
    }
}
