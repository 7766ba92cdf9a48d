/*
 * Popup window that passes the contact endpoints given by its caller to the view model behind its
 * embedded view once the window has loaded, and closes through a routed Close command that can
 * always execute. ContactEndpoints must be set before loading; null becomes an empty array.
 */
using System.Windows;
using System.Windows.Input;
using MUC.ViewModel;

namespace MUC
{
    public partial class LyncCallNumberWindow 
    {
        /// <summary>
        /// Static, so every instance of this window shares it, and each load overwrites it with the
        /// latest view's data context.
        /// </summary>
        private static LyncCallNumberViewModel _viewModel;

        public string[] ContactEndpoints { get; set; }

        // Window to popup in order to let users select the number to use for the call
        public LyncCallNumberWindow()
        {
            InitializeComponent();
        }
        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);
            Common.IconHelper.RemoveIcon(this);
        }

        private void LyncCallNumberWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            Topmost     = false;
            _viewModel  = LyncCallNumberView.DataContext as LyncCallNumberViewModel;
            if (_viewModel != null)
            {
                _viewModel.ContactEndpoints = ContactEndpoints??new string[0];
            }
        }

        private void Close_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void Close_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }
    }
}
