namespace Telvevan.FibroViewLite.Properties
{
    using System.Drawing;
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// Strongly typed access to Properties/Resources.resx; an image the file does not hold is null.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("Telvevan.FibroViewLite.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static Bitmap EReport => (Bitmap)ResourceManager.GetObject("EReport", Culture);

        internal static Bitmap CAPReport => (Bitmap)ResourceManager.GetObject("CAPReport", Culture);
    }
}
