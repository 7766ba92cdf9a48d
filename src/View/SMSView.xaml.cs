/*
 * Hosts the SMS editor bound to an SMSViewModel, focusing the recipient field on load and closing
 * its window once sending completes.
 */
using System.Windows;
using System.Windows.Controls;
using MUC.ViewModel;
using UserControl = System.Windows.Controls.UserControl;

namespace MUC.View
{
    /// <summary>
    /// Interaction logic for SMSView.xaml
    /// </summary>
    public partial class SMSView : UserControl
    {
        private readonly SMSViewModel _viewModel;

        public SMSView()
        {
            InitializeComponent();
            // Taken from the DataContext present when the constructor runs.
            this._viewModel = this.DataContext as SMSViewModel;
        }

        private void SMSView_OnLoaded(object sender, RoutedEventArgs e)
        {
            this._viewModel.SendingCompleted += this.ViewModel_SendingCompleted;
            this.SmsTo.Focus();
        }

        private void SMSView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            this._viewModel.SendingCompleted -= this.ViewModel_SendingCompleted;
            // Unhooks completion first, then lets the view model dispose itself when the view
            // leaves the tree.
            this._viewModel.DisposeCommand.Execute(null);
        }

        private void ViewModel_SendingCompleted()
        {
            // Does nothing when the view is not hosted in a window.
            Window.GetWindow(this)?.Close();
        }
    }
}
