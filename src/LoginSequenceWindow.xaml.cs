/*
 * Startup window that chooses between login and the main window. If any saved setting (login name,
 * login word or service IP) is empty, it stays open and waits for the login view model's
 * LoginSaveChanged event. Otherwise, or once that event fires, it opens MainWindow at the saved
 * position or a fallback position, then closes itself.
 */
using System;
using System.Windows;
using MUC.Common;
using MUC.ViewModel;

namespace MUC
{
    public partial class LoginSequenceWindow
    {
        /// <summary>
        /// Set only when saved credentials are incomplete, so the save handler can unsubscribe from
        /// the same instance.
        /// </summary>
        private static LoginViewModel _viewModel;

        public LoginSequenceWindow()
        {
            InitializeComponent();

            SelectLogin();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            IconHelper.RemoveIcon(this);
        }

        private void SelectLogin()
        {
            if (string.IsNullOrEmpty(Properties.Settings.Default.LoginName) || string.IsNullOrEmpty(Properties.Settings.Default.LoginWord) || string.IsNullOrEmpty(Properties.Settings.Default.ServiceIp))
            {
                _viewModel = LoginView.DataContext as LoginViewModel;
                if (_viewModel != null)
                    _viewModel.LoginSaveChanged += ViewModel_LoginSaveChanged;
            }
            else
                RunMainWindow();
        }

        private void ViewModel_LoginSaveChanged()
        {
            // Unsubscribing before opening the main window keeps a later save on this view model
            // from opening a second main window.
            _viewModel.LoginSaveChanged -= ViewModel_LoginSaveChanged;
            RunMainWindow();
        }

        private void RunMainWindow()
        {
            var mainWindow = new MainWindow {WindowStartupLocation = WindowStartupLocation.Manual};
            var mainWindowPosition = new Point(Properties.Settings.Default.MainWindowLocationLeft, Properties.Settings.Default.MainWindowLocationTop);
            var windowSize = new Size(mainWindow.MinWidth, mainWindow.MinHeight);

            // The saved top-left corner, combined with the main window's minimum size, must pass
            // the screen check. Otherwise the window goes to left 50, top 20.
            if (ScreenUIValidation.IsWindowValidLocation(mainWindowPosition, windowSize))
            {
                mainWindow.Top = Properties.Settings.Default.MainWindowLocationTop;
                mainWindow.Left = Properties.Settings.Default.MainWindowLocationLeft;
            }
            else
            {
                mainWindow.Top = 20;
                mainWindow.Left = 50;
            }

            mainWindow.Show();
            Close();
        }

    }
}
