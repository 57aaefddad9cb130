/*
 * Plain data carriers for the score formulas: ScoreBaseModel holds the shared result fields and
 * each subclass adds the inputs one formula needs. The list methods in ScoreCaculator read these
 * inputs and write Score back, or, when the calculation throws, set Success to false and copy the
 * exception message into ErrorMsg.
 */
using System;

namespace Telvevan.Scores
{
    public class ScoreBaseModel
    {
        //must filled when caculate in DB
        public Nullable<int> PatientID { get; set; }

        public String ErrorMsg { get; set; }

        public double Score { get; set; }
        /// <summary>
        /// Starts true, and the list methods only ever set it to false, so an item reads false only
        /// after its calculation threw.
        /// </summary>
        public bool Success { get; set; } = true;
    }

    public class FastScoreModel : ScoreBaseModel
    {
        public double LSM { get; set; }
        public double CAP { get; set; }
        public double AST { get; set; }
    }

    public class Agile3ScoreModel : ScoreBaseModel
    {
        public double LSM { get; set; }
        public double PLT { get; set; }
        public double ALT { get; set; }
        public double AST { get; set; }
        public double DM { get; set; }
        /// <summary>
        /// Gender is multiplied by a coefficient in the formulas, so its numeric coding decides its
        /// effect.
        /// </summary>
        public uint Gender { get; set; }
        public uint Age { get; set; }
    }

    public class Agile4ScoreModel : ScoreBaseModel
    {
        public double LSM { get; set; }
        public double PLT { get; set; }
        public double ALT { get; set; }
        public double AST { get; set; }
        public double DM { get; set; }
        public uint Gender { get; set; }
    }

    public class FIB4ScoreModel : ScoreBaseModel
    {
        public uint Age { get; set; }
        public double AST { get; set; }
        public double PLT { get; set; }
        public double ALT { get; set; }
    }

    public class AMAPModel : ScoreBaseModel
    {
        public uint Age { get; set; }
        public uint Gender { get; set; }
        public double TBIL { get; set; }
        public double ALB { get; set; }
        public double PLT { get; set; }
    }


}
