/*
 * Holds seven values for binding, each kept as text and passed through SetProperty when set.
 */
using Telvevan.Core.Presentation;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    /// <summary>
    /// Nothing here parses or checks the values; any string, including null, is stored as given.
    /// </summary>
    public class SelectedMedic : BindableBase
    {
        private string lsm;
        public string LSM
        {
            get => lsm;
            set => SetProperty(ref lsm, value);
        }

        private string cap;
        public string CAP
        {
            get => cap;
            set => SetProperty(ref cap, value);
        }

        private string fib4;
        public string FIB4
        {
            get => fib4;
            set => SetProperty(ref fib4, value);
        }

        private string fast;
        public string FAST
        {
            get => fast;
            set => SetProperty(ref fast, value);
        }

        private string amap;
        public string AMAP
        {
            get => amap;
            set => SetProperty(ref amap, value);
        }

        private string agile3;
        public string AGILE3
        {
            get => agile3;
            set => SetProperty(ref agile3, value);
        }

        private string agile4;
        public string AGILE4
        {
            get => agile4;
            set => SetProperty(ref agile4, value);
        }
    }
}
