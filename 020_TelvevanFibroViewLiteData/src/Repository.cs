/*
 * Empty class with only a parameterless constructor; it holds no state and defines no behaviour.
 */
using Telvevan.Core;
namespace Telvevan.FibroViewLite.Data
{
    public class Repository
    {
        public Repository()
        {
        }
    }
}
