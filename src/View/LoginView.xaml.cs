/*
 * Code-behind for a login form that sends the Return key to button commands: Return in the mobile
 * number box runs the SendSMS button's command, and Return in the SMS code box runs the Login
 * button's command. After loading it puts keyboard focus on the ServiceIp box, and its click
 * handlers clear error and sending flags on the view model.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using MUC.ViewModel;

namespace MUC.View
{
    public partial class LoginView
    {
        private readonly LoginViewModel _viewModel;
        public LoginView()
        {
            InitializeComponent();
            // Read once in the constructor, so a data context assigned later is not picked up; a
            // null result turns off the mobile-number shortcut.
            _viewModel = this.DataContext as LoginViewModel;
            this.PreviewKeyDown += LoginView_PreviewKeyDown;
        }

        private void LoginView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Deferred through the dispatcher at Input priority instead of focusing directly
            // inside the Loaded handler.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(
                () =>
                    {
                        ServiceIp.Focus();
                        Keyboard.Focus(ServiceIp);
                    }));
        }

        private void LoginView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Return in the mobile box does nothing while a mobile error is shown or an SMS code
            // is being sent.
            if (_viewModel != null && e.Key == Key.Return && e.OriginalSource.Equals(MobileNumber)
                && !_viewModel.MobileError && !_viewModel.SendingSMSCode)
            {
                if (SendSMS.Command.CanExecute(null))
                {
                    e.Handled = true;
                    SendSMS.Command.Execute(null);
                }
            }
            else if (e.Key == Key.Return && e.OriginalSource.Equals(SMSCode))
            {
                if (Login.Command.CanExecute(null))
                {
                    e.Handled = true;
                    Login.Command.Execute(null);
                }
            }
        }

        private void ButtonError_OnClick(object sender, RoutedEventArgs e)
        {
            _viewModel.ServiceIpError = false;
            _viewModel.MobileError = false;
        }

        private void SendSMSCode_OnClick(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null) _viewModel.SendingSMSCode = false;
        }
    }
}
