/*
 * Code-behind for an alert box user control that only loads its markup.
 */
using System.Windows.Controls;

namespace MUC.View
{
    public partial class AlertBoxView : UserControl
    {
        public AlertBoxView()
        {
            InitializeComponent();
        }
    }
}
