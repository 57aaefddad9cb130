/*
 * Flag values for grouping analytics results. Each member is a distinct bit, so callers can OR
 * them together, and All sets every bit.
 */
using System;

namespace Telvevan.FibroViewLite.Data
{
    [Flags]
    public enum GroupByEnum
    {
        Day = 0x01,
        Week = 0x02,
        Month = 0x04,
        Year = 0x08,
        CapDis = 0x10,
        StiffnessDis = 0x20,
        All = Day | Week | Month | Year | CapDis | StiffnessDis
    }
}
