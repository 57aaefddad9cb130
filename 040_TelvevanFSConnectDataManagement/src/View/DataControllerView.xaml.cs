/*
 * Code-behind for a user control whose constructor only builds its XAML content.
 */
using System.Windows.Controls;

namespace Telvevan.FSConnect.DataManagement.View
{


    public partial class DataControllerView : UserControl
    {
        public DataControllerView()
        {
            InitializeComponent();
        }


    }
}
