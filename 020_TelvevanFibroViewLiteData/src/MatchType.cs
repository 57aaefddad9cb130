/*
 * Comparison kinds a search criterion can use: equality, prefix, set membership, substring and
 * ordered comparisons.
 */
namespace Telvevan.FibroViewLite.Data
{
    public enum MatchType
    {
        Equals,
        StartWith,
        In,
        /// <summary>
        /// 字符串包含
        /// </summary>
        StringContains,
        GreaterThan,
        LessThan,
        GreaterThanOrEqual,
        LessThanOrEqual
    }
}
