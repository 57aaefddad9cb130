namespace FibxManager.Data
{
    /// <summary>
    /// Probe model codes of a .fibx2 exam (exam.json probe "model"), grouped by Fibx2Loader into the
    /// XL, M and S probes. The device's own numbering is not part of the project: these are the
    /// codes in the order the loader lists them.
    /// </summary>
    public static class ProbeModel
    {
        public const int M_XL_200 = 1;
        public const int M_XL_900 = 2;
        public const int M_2_200 = 3;
        public const int M_3_200 = 4;
        public const int M_7_220 = 5;
        public const int M_M_100 = 6;
        public const int M_M_200 = 7;
        public const int S_2_200 = 8;
        public const int S_3_200 = 9;
        public const int S_M_100 = 10;
        public const int S_M_200 = 11;
    }
}
