/*
 * Computes scores from lab and elastography values in three ways. A dictionary route (Caculate,
 * then CaculateFAST, then CaculateFastScore) handles FAST. Static per-record formulas cover Agile
 * 3, Agile 4, FIB-4 and AMAP, and list overloads run one formula over each model in place. The
 * logistic formulas return r/(1+r) rounded to two places, a value between 0 and 1. Many
 * out-of-range inputs give 0, infinity or NaN through Math functions rather than an exception.
 */
using System;
using System.Collections.Generic;

namespace Telvevan.Scores
{
    public class ScoreCaculator
    {
        public const string INPUT_LSM = @"LSM";
        public const string INPUT_CAP = @"CAP";
        public const string INPUT_AST = @"AST";
        public const string INPUT_SCORE = @"SCORE";
        public const string INPUT_SCORE_FAST = @"FAST";

        /// <summary>
        /// Requires the SCORE key and dispatches on its string form; only "FAST" is computed, and
        /// any other name returns a Score whose FAST is 0.
        /// </summary>
        public Score Caculate(IDictionary<string, object> input)
        {
            if (input == null)
            {
                throw new ArgumentNullException(@"input");
            }
            if (!input.ContainsKey(INPUT_SCORE))
            {
                throw new ArgumentNullException(INPUT_SCORE);
            }
            try
            {
                // A null value stored under SCORE makes ToString throw NullReferenceException.
                string score = input[INPUT_SCORE].ToString();
                if (score == INPUT_SCORE_FAST)
                {
                    return CaculateFAST(input);
                }
                return new Score();
            }
            catch (Exception)
            {
                throw;
            }
        }

        private static Score CaculateFAST(IDictionary<string, object> input)
        {
            if (!input.ContainsKey(INPUT_LSM))
            {
                throw new ArgumentNullException(INPUT_LSM);
            }
            if (!input.ContainsKey(INPUT_CAP))
            {
                throw new ArgumentNullException(INPUT_CAP);
            }
            if (!input.ContainsKey(INPUT_AST))
            {
                throw new ArgumentNullException(INPUT_AST);
            }
            double lsm = Convert.ToDouble(input[INPUT_LSM]);
            double cap = Convert.ToDouble(input[INPUT_CAP]);
            double ast = Convert.ToDouble(input[INPUT_AST]);
            double score = CaculateFastScore(lsm, cap, ast);
            return new Score { FAST = score };
        }


        private static double CaculateFastScore(double lsm, double cap, double ast)
        {
            double b0 = -1.65;
            double b1 = 1.07;
            double b2 = 2.66 * Math.Pow(10, -8);
            double b3 = -63.3;
            // Logit is -1.65 + 1.07·ln(LSM) + 2.66e-8·CAP³ − 63.3/AST. For LSM 10, CAP 300, AST 50
            // this gives about 0.266, so r ≈ 1.305.
            double r = Math.Exp(b0 + b1 * Math.Log(lsm) + b2 * Math.Pow(cap, 3) + b3 * Math.Pow(ast, -1));
            // Logistic transform: 1.305/2.305 ≈ 0.566, which rounds to 0.57.
            return Math.Round((r / (1 + r)), 2);
        }

        // ESERAF C3	C1 Missed	0.38581	-3.92368	2.29714	0.00902	0.98633	1.08636	0.03018
        public static double CalculateAgile3(double E, double plt, double alt, double ast, double dm, uint gender, uint age)
        {
            double beta0 = -3.92368;
            double beta1 = 2.29714;
            double beta2 = 0.00902;
            double beta3 = 0.98633;
            double beta4 = 1.08636;
            double beta5 = 0.38581;
            double beta6 = 0.03018;
            // E is the LSM value passed by the list overload; PLT and the ALT/AST ratio lower the
            // score, while DM and age raise it.
            double r = Math.Exp(beta0 + beta1 * Math.Log(E) - beta2 * plt - beta3 * (alt / ast) + beta4 * dm - beta5 * gender + beta6 * age);
            return Math.Round((r / (1 + r)), 2);
        }

        // ESERAF C4 	C1 and C2	0.41741	7.50139	15.42498	0.01378	1.41149	0.53281	
        public static double CalculateAgile4(double E, double plt, double alt, double ast, uint gender, double dm)
        {
            double beta0 = 7.50139;
            double beta1 = 15.42498;
            double beta2 = 0.01378;
            double beta3 = 1.41149;
            double beta4 = 0.53281;
            double beta5 = 0.41741;
            // Uses 1/√E instead of ln(E). The parameter order puts gender before dm, unlike
            // CalculateAgile3, and the list overload passes them in this order.
            double r = Math.Exp(beta0 - beta1 * (1 / Math.Sqrt(E)) - beta2 * plt - beta3 * (alt / ast) - beta4 * gender + beta5 * dm);
            return Math.Round((r / (1 + r)), 2);
        }

        // FIB4 Standard	C1 and C2
        public static double CalculateFIB4(uint age, double ast, double plt, double alt)
        {
            // age·AST/(PLT·√ALT), or 0 when PLT is not positive. For example, age 50, AST 40, PLT
            // 200 and ALT 25 give 2000/(200·5) = 2.0.
            double score = (plt > 0) ? (age * ast / (plt * Math.Sqrt(alt))) : 0;
            return Math.Round(score, 2);
        }

        // AMAP Standard	C1 and C2
        public static double CalculateAMAP(uint age, uint gender, double tbil, double alb, double plt)
        {
            double A = 0.06;
            double B = 0.89;
            double C = 0.48;
            double D = 0.66;
            double E = -0.085;
            double F = 0.01;
            double G = 7.4;    
            double H = 14.77;
            int I = 100;
            // Log10 of a zero or negative bilirubin would be infinite or NaN, so such values count
            // as 0.
            double tbilValue = tbil > 0 ? Math.Log10(tbil) : 0;
            // C multiplies the sum of the scaled log-bilirubin and albumin terms. For age 50,
            // gender 1, TBIL 10, ALB 40 and PLT 200 this gives 3 + 0.89 − 1.3152 − 2 + 7.4 =
            // 7.9748, and /14.77·100 ≈ 53.99 rounds to 54.
            double score = (A * age + B * gender + C * (tbilValue * D + alb * E) - F * plt + G) / H * I;
            return Math.Round(score, 0);
        }

        #region Caculate List
        
        /// <summary>
        /// Like each list overload, it mutates the items and returns the same list; a null or empty
        /// list comes back unchanged.
        /// </summary>
        public static List<FastScoreModel> CaculateFastScore(List<FastScoreModel> models)
        {
            if (models != null && models.Count > 0)
            {
                foreach (var item in models)
                {
                    // The try sits inside the loop so one failing item does not stop the rest.
                    try
                    {
                        double score = CaculateFastScore(item.LSM, item.CAP, item.AST);
                        item.Score = score;
                    }
                    catch (Exception ex)
                    {
                        // Score keeps its previous value here.
                        item.Success = false;
                        item.ErrorMsg = ex.Message;
                    }
                }

            }
            return models;
        }

        public static List<Agile3ScoreModel> CalculateAgile3(List<Agile3ScoreModel> models)
        {
            if (models != null && models.Count > 0)
            {
                foreach (var item in models)
                {
                    try
                    {
                        double score = CalculateAgile3(item.LSM, item.PLT, item.ALT, item.AST, item.DM, item.Gender, item.Age);
                        item.Score = score;
                    }
                    catch (Exception ex)
                    {
                        item.Success = false;
                        item.ErrorMsg = ex.Message;
                    }
                }

            }
            return models;
        }

        public static List<Agile4ScoreModel> CalculateAgile4(List<Agile4ScoreModel> models)
        {
            if (models != null && models.Count > 0)
            {

                foreach (var item in models)
                {
                    try
                    {
                        double score = CalculateAgile4(item.LSM, item.PLT, item.ALT, item.AST, item.Gender, item.DM);
                        item.Score = score;
                    }
                    catch (Exception ex)
                    {
                        item.Success = false;
                        item.ErrorMsg = ex.Message;
                    }
                }
            }
            return models;
        }

        public static List<FIB4ScoreModel> CalculateFIB4(List<FIB4ScoreModel> models)
        {
            if (models != null && models.Count > 0)
            {

                foreach (var item in models)
                {
                    try
                    {
                        double score = CalculateFIB4(item.Age, item.AST, item.PLT, item.ALT);
                        item.Score = score;
                    }
                    catch (Exception ex)
                    {
                        item.Success = false;
                        item.ErrorMsg = ex.Message;
                    }
                }
            }
            return models;
        }

        public static List<AMAPModel> CalculateAMAP(List<AMAPModel> models)
        {
            if (models != null && models.Count > 0)
            {

                foreach (var item in models)
                {
                    try
                    {
                        double score = CalculateAMAP(item.Age, item.Gender, item.TBIL, item.ALB, item.PLT);
                        item.Score = score;
                    }
                    catch (Exception ex)
                    {
                        item.Success = false;
                        item.ErrorMsg = ex.Message;
                    }
                }
            }
            return models;
        }
        #endregion

        /// <summary>
        /// Builds the dictionary Caculate would receive and calls CaculateFAST directly, so the
        /// SCORE entry is not read.
        /// </summary>
        public static Score Fast(double lsm, double cap, double ast)
        {
            return CaculateFAST(new Dictionary<string, object>
            {
                {INPUT_SCORE,INPUT_SCORE_FAST},
                {INPUT_LSM,lsm},
                {INPUT_CAP,cap},
                {INPUT_AST,ast},
            });
        }
    }

    /// <summary>
    /// Carries only the FAST result; other score names in Caculate leave it at 0.
    /// </summary>
    public class Score
    {
        public double FAST { get; set; }
    }
}
