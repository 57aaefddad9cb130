/*
 * Declares an internal IDbContext1 implementation whose only member is an empty parameterless
 * constructor.
 */
using Telvevan.FibroViewLite.Client.Models.Data;

namespace Telvevan.FSConnect.DictionaryManagement
{
    internal class DbContext1 : IDbContext1
    {
        public DbContext1()
        {
        }
    }
}
