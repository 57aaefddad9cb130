// Stand-in for Telvevan.FibroView.ChartsPlugin (absent from the first commit): one slice of a SectorChart.
using System.Windows.Media;

namespace Telvevan.FibroView.ChartsPlugin.Models
{
    public class PieSerise
    {
        /// <summary>The slice's label.</summary>
        public string Title { get; set; }

        /// <summary>The slice's share: slices are drawn in proportion to the sum of all shares.</summary>
        public double Percentage { get; set; }

        public Brush PieColor { get; set; }
    }
}
