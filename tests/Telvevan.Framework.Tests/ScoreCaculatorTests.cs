/*
 * Checks ScoreCaculator's static formulas against fixed expected values. It also checks the keyed
 * Caculate, which reads the score to compute from the "SCORE" entry and its inputs from the other
 * keys.
 */
using System;
using System.Collections.Generic;
using Telvevan.Scores;
using Xunit;

namespace Telvevan.Framework.Tests
{
    public class ScoreCaculatorTests
    {
        [Fact]
        public void FormulasGiveThePublishedScores()
        {
            Assert.Equal(0.43, ScoreCaculator.Fast(8.0, 300, 40).FAST);
            Assert.Equal(0.90, ScoreCaculator.CalculateAgile3(12, 150, 40, 50, 1, 1, 60));
            Assert.Equal(0.43, ScoreCaculator.CalculateAgile4(12, 150, 40, 50, 1, 1));
            Assert.Equal(2.0, ScoreCaculator.CalculateFIB4(50, 40, 200, 25));
            // A platelet count of zero is expected to give 0 instead of a division result.
            Assert.Equal(0, ScoreCaculator.CalculateFIB4(50, 40, 0, 25));
            Assert.Equal(54, ScoreCaculator.CalculateAMAP(50, 1, 10, 40, 200));
        }

        [Fact]
        public void KeyedFastNeedsEveryInputAndAnswersOnlyFast()
        {
            var calculator = new ScoreCaculator();
            var input = new Dictionary<string, object> { { "SCORE", "FAST" }, { "LSM", 12 }, { "CAP", 280 }, { "AST", 60 } };
            Assert.Equal(0.63, calculator.Caculate(input).FAST);
            input["SCORE"] = "FIB4";
            // A request for another score leaves FAST at 0.
            Assert.Equal(0, calculator.Caculate(input).FAST);
            input["SCORE"] = "FAST";
            input.Remove("CAP");
            // A missing input throws ArgumentNullException with the missing key as ParamName.
            Assert.Equal("CAP", Assert.Throws<ArgumentNullException>(() => calculator.Caculate(input)).ParamName);
        }
    }
}
