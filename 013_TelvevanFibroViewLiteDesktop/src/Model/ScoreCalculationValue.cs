/*
 * Holds the computed score texts for a patient, and each property stores its backing field through
 * the base class's SetProperty.
 */
using Telvevan.Core.Presentation;

namespace Telvevan.FibroViewLite.Desktop.Model
{
    public class ScoreCalculationValue : BindableBase
    {
        /// <summary>
        /// Scores are strings rather than numbers. Their formatting, and whether they are empty or
        /// non-numeric, is left to whoever assigns them.
        /// </summary>
        private string agile4;

        public string AGILE4
        {
            get { return agile4; }
            set { SetProperty(ref agile4,value); }
        }

        private string agile3;

        public string AGILE3
        {
            get { return agile3; }
            set { SetProperty(ref agile3,value); }
        }

        private string amap;

        public string AMAP
        {
            get { return amap; }
            set { SetProperty(ref amap,value); }
        }

        private string lsm;

        public string LSM
        {
            get { return lsm; }
            set { SetProperty(ref lsm, value); }
        }

        private string cap;

        public string CAP
        {
            get { return cap; }
            set { SetProperty(ref cap,value); }
        }

        private string fib4;

        public string FIB4
        {
            get { return fib4; }
            set { SetProperty(ref fib4,value); }
        }

        private string fast;

        public string FAST
        {
            get { return fast; }
            set { SetProperty(ref fast,value); }
        }
    }
}
