/*
 * Turns a FAST score into display values: the score plus right and top paddings in inches that
 * shrink linearly as the score rises.
 */
using System;

namespace Telvevan.Scores
{
    public class ScoreDataSource
    {
        public ScoreModel GetModel(double lsm, double cap, double ast)
        {
            var fast = Math.Round(ScoreCaculator.Fast(lsm, cap, ast).FAST, 2);
            // Fast 0.6 gives 1.6in right and 0.1in top. The strings use the current culture's
            // decimal separator.
            var paddingRight = Math.Round(4 - 4 * fast, 2);
            var paddingTop = Math.Round(0.25 - 0.25 * fast, 2);
            return new ScoreModel
            {
                Fast = fast,
                PaddingRight = $"{paddingRight}in",
                PaddingTop = $"{paddingTop}in"
            };
        }
    }

    public class ScoreModel
    {
        public double Fast { get; set; }
        public string PaddingRight { get; set; }
        public string PaddingTop { get; set; }
       
    }
}
