/*
 * ASC is zero, so an unset sort direction reads as ascending.
 */
namespace Telvevan.Core.Data
{
    public enum OrderByType
    {
        /// <summary>ASC</summary>
        ASC = 0,

        /// <summary>DESC</summary>
        DESC = 1
    }
}
