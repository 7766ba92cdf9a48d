/*
 * Drives the settings dialog: loading triggers a refresh on the SettingsViewModel, hides the CLI
 * tabs that do not apply to the connected product and subscribes to the save outcome. A failed
 * save raises an alert whose headline depends on the product type, while a successful save closes
 * the window. The static logout helpers clear the stored login and shut down the whole
 * application.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MUC.Common;
using MUC.Implementation;
using MUC.Properties;
using MUC.ViewModel;
using static Belverex.MUCConsumer;
using MessageBox = System.Windows.MessageBox;
using Settings = MUC.Properties.Settings;
using UserControl = System.Windows.Controls.UserControl;

namespace MUC.View
{
    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }

        private void MobileCliOverrideNumberOption_OnClick(object sender, RoutedEventArgs e)
        {
            MobileCliOverrideNumber.Focus();
        }

        private void BoundCliOverrideNumberOption_OnClick(object sender, RoutedEventArgs e)
        {
            BoundCliOverrideNumber.Focus();
        }


        private void MobileCliOverrideNumber_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // The ! binds to the nullable IsChecked, so false becomes true and the option gets
            // checked as soon as the number is edited; an indeterminate (null) option yields null
            // ?? false and stays unchanged.
            if (!MobileCliOverrideNumberOption.IsChecked ?? false)
            {
                MobileCliOverrideNumberOption.IsChecked = true;
            }
        }

        private void BoundCliOverrideNumber_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!BoundCliOverrideNumberOption.IsChecked ?? false)
            {
                BoundCliOverrideNumberOption.IsChecked = true;
            }
        }

        private void SettingsView_OnLoaded(object sender, RoutedEventArgs e)
        {
            var model = this.DataContext as SettingsViewModel;
            if (model != null && model.CanRefreshSettings)
            {
                model.RefreshSettingsCommand.Execute(null);
            }

            // Fills the help text's two placeholders with the current dial and SMS hot keys from
            // the service.
            this.ApplicationHelpHotKeys.Text = string.Format(Properties.Resources.ApplicationHelpHotKeys, ConnectionEndpoint.Service.Click2DialHotKey, ConnectionEndpoint.Service.Click2SMSHotKey);

            // The bound CLI tab is shown only for OneNumber.
            if (ConnectionEndpoint.Service.UcProduct != UcProductType.OneNumber)
            {
                this.TabBoundCliOptions.Visibility = Visibility.Collapsed;
            }

            // Hiding the mobile tab also moves the selection to the application options, so a
            // collapsed tab is not left selected.
            if (ConnectionEndpoint.Service.UcProduct == UcProductType.OneNumberMobile)
            {
                this.TabMobileCliOptions.Visibility = Visibility.Collapsed;
                this.TabSettings.SelectedItem = this.TabApplicationOptions;
            }

            if (model != null)
            {
                // Paired with the removal in Unloaded so a closed view does not keep receiving
                // save results.
                model.SaveSettingsFailed += ViewModelOnSaveSettingsFailed;
                model.SaveSettingsSucceeded += ViewModelOnSaveSettingsSucceeded;
            }
        }

        private void SettingsView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            var model = this.DataContext as SettingsViewModel;
            if (model != null)
            {
                model.SaveSettingsFailed -= ViewModelOnSaveSettingsFailed;
                model.SaveSettingsSucceeded -= ViewModelOnSaveSettingsSucceeded;
            }
        }

        private void ViewModelOnSaveSettingsFailed(UcProductType productType, string s)
        {
            if (!Dispatcher.CheckAccess())
            {
                // BeginInvoke queues the call on the UI thread without blocking the raising
                // thread.
                Dispatcher.BeginInvoke(new Action(() => ViewModelOnSaveSettingsFailed(productType, s)));
            }
            else
            {
                var model = (SettingsViewModel) DataContext;
                // Only these three product types raise the alert, each with its own headline; any
                // other type leaves the view model unchanged.
                if (productType == UcProductType.OneNumber && model != null)
                {
                    model.SettingsFailedHeadline = Properties.Resources.LyncCLIOptions;
                    model.SettingsFailed = true;
                }

                if (productType == UcProductType.OneNumberMobileOptionalANumber && model != null)
                {
                    model.SettingsFailedHeadline = Properties.Resources.MobileCLIOptions;
                    model.SettingsFailed = true;
                }

                if (productType == UcProductType.None && model != null)
                {
                    model.SettingsFailedHeadline = "Error";
                    model.SettingsFailed = true;
                }
            }
        }

        private void ViewModelOnSaveSettingsSucceeded(string s)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => ViewModelOnSaveSettingsSucceeded(s)));
            }
            else
            {
                var window = Window.GetWindow(this);
                if (window != null)
                {
                    // DialogResult can only be set on a window shown modally, so it is set only
                    // while the thread is in a modal loop; the window is closed either way.
                    if (System.Windows.Interop.ComponentDispatcher.IsThreadModal)
                    {
                        window.DialogResult = true;
                    }
                    window.Close();
                }
            }
        }

        private void SettingsAlertBox_OnClick(object sender, RoutedEventArgs e)
        {
            var model = (SettingsViewModel) DataContext;
            if (model != null)
            {
                model.SettingsFailed = false;
            }
        }

        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                if (window.DialogResult.HasValue)
                {
                    window.DialogResult = false;
                }
                window.Close();
            }
        }


        private void Logout_OnClick(object sender, RoutedEventArgs e)
        {
            LogoutMainWindow();
        }

        public static void LogoutMainWindow()
        {
            // No is the default button; only an explicit Yes logs out.
            if (MessageBox.Show(Properties.Resources.LogoutQuestion,
                    AssemblySettings.Title, MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                // The stored login is cleared and saved before shutdown is queued, so the next
                // start begins without saved credentials.
                ResetLoginSettings();
                // Shutdown is queued at Normal priority rather than run immediately, letting
                // already queued work run first.
                Application.Current.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
            }
        }

        public static void ResetLoginSettings()
        {
            Settings.Default.LoginName = string.Empty;
            Settings.Default.LoginWord = string.Empty;
            Settings.Default.FloatingMainWindow = 0;
            // Persists the cleared values to the user settings store.
            Settings.Default.Save();
        }
    }
}
