/*
 * A class marked [Serializable] that holds the CAP, LSM, FIB4, FAST, AMAP and AGILE score values
 * as plain strings.
 */
using System;
namespace Telvevan.Core.Data
{
    [Serializable]
    public class ScoreSerialization
    {
        public string CAP { get; set; }
        public string LSM { get; set; }
        public string FIB4Value { get; set; }
        public string FASTValue { get; set; }
        public string AMAPValue { get; set; }
        public string AGILE3Value { get; set; }
        public string AGILE4Value { get; set; }
    }
}
