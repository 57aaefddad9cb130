/*
 * Operator marker with two members; End, being first, is the enum's default zero value.
 */
namespace Telvevan.FibroViewLite.Data
{
    public enum OperatorEnum
    {
        /// <summary>
        /// 终止
        /// </summary>
        End,
        Or
    }
}
