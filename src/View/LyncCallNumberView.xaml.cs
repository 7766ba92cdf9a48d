/*
 * Code-behind for choosing one of several contact endpoints. The call button stores the view
 * model's selected endpoint in the hosting window's Tag, sets DialogResult to true and closes the
 * window, so a ShowDialog caller gets true and can read the endpoint from Tag.
 */
using System.Windows;
using System.Windows.Controls;
using MUC.ViewModel;

namespace MUC.View
{
    /// <summary>
    /// Interaction logic for LyncCallNumberView.xaml
    /// </summary>
    public partial class LyncCallNumberView
    {
        #region Constructors

        public LyncCallNumberView()
        {
            InitializeComponent();
        }

        #endregion Constructors

        private void MobileCall_OnClick(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if(window != null)
            {
                // The DataContext must be a LyncCallNumberViewModel for this cast to yield a
                // selection.
                window.Tag = (DataContext as LyncCallNumberViewModel).SelectedContactEndpoint;
                window.DialogResult = true;
                window.Close();
            }
        }
    }
}
