using System.Windows;
using System.Windows.Controls;

namespace MUC.View
{
    /// <summary>
    /// Interaction logic for ProgramTitleView.xaml
    /// </summary>
    public partial class ProgramTitleView : UserControl
    {
        public ProgramTitleView()
        {
            // Loads the XAML markup; named child elements are null before this runs.
            InitializeComponent();
        }
    }
}
