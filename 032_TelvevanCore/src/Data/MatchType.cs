namespace Telvevan.Core.Data
{
    /// <summary>
    /// Zero is Equals, so an unset match type compares for equality.
    /// </summary>
    public enum MatchType
    {
        Equals = 0,

        StartWith = 1,

        In = 2,

        StringContains = 3,

        GreaterThan = 4,

        LessThan = 5,

        GreaterThanOrEqual = 6,

        LessThanOrEqual = 7,

        // The fuzzy exam search's name for a contains match.
        SpecialValue = StringContains
    }
}
