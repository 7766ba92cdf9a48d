/*
 * Runs the main window of a tray application that talks to a remote service through
 * ConnectionEndpoint.Service and follows another program's window through ConnectionEndpoint.Lync.
 * Loading the window subscribes to service, setting and Lync events and starts the service
 * connection. Service callbacks, which may arrive on other threads, are moved to the UI thread and
 * then drive authentication, UI restrictions by product and the registration of global hotkeys. A
 * global hotkey copies the foreground selection with Ctrl+C, reads the clipboard after a delay and
 * passes the text on through HotKeyHandler, whose dial hook opens or reuses a dial pad window.
 * While the FloatingMainWindow setting is 1 the window is placed under the Lync window's
 * rectangle, and a user close only hides it to the tray unless ClosingWindow is set.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Win32;
using Microsoft.Win32.GlobalHotKeyHook;
using Microsoft.Win32.SendInput;
using MUC.Common;
using static MUC.Common.FileLogging;
using MUC.Implementation;
using MUC.Properties;
using MUC.View;
using static Belverex.MUCConsumer;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace MUC
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Threshold for ToTrace; the constructor sets it to Verbose, so by default every message
        /// is written.
        /// </summary>
        public System.Diagnostics.TraceLevel TraceLevel { get; set; }
        /// <summary>
        /// Writes a message only when the current TraceLevel is at or above the message level,
        /// using the TraceLevel enum order Off, Error, Warning, Info, Verbose. For example, with
        /// TraceLevel Warning an Info message is dropped and an Error message is logged. Off always
        /// suppresses output, even for Off-level messages.
        /// </summary>
        internal void ToTrace(System.Diagnostics.TraceLevel infoLevel, string message)
        {
            if (TraceLevel == System.Diagnostics.TraceLevel.Off)
            {
                return;
            }
            if (TraceLevel >= infoLevel)
            {
                Log.ProgramTraceLog(infoLevel, ToString(), message);
            }
        }

        public override string ToString()
        {
            return string.Format("MainWindow");
        }

        /// <summary>
        /// Set only by the tray Close item; while false, a close requested by the user hides the
        /// window instead of closing it.
        /// </summary>
        public bool ClosingWindow { get; set; }


        /// <summary>
        /// Width captured when the window loads, put back when FloatingMainWindow is switched to 0,
        /// because docking under the Lync window overwrites Width.
        /// </summary>
        private double _orginalWidth;
        /// <summary>
        /// Created anew on each successful authentication and disposed by StopGlobalSystemHotkey;
        /// null until the first authentication passes.
        /// </summary>
        private HotKeyHost _globalHotKeys;
        /// <summary>
        /// Starts as an empty HotKey so that StopGlobalSystemHotkey can unsubscribe and remove it
        /// even when no dial gesture was configured.
        /// </summary>
        private HotKey _click2DialHotKey = new HotKey();
        private HotKey _click2SMSHotKey = new HotKey();

        /// <summary>
        /// Floating dial pad window, kept so repeated dial hotkeys reuse one instance; reset to
        /// null by its Closed handler.
        /// </summary>
        private DialPadWindow _dialPadWindow;
        /// <summary>
        /// Vertical shift applied to Top when showing the dial pad would push the window past the
        /// bottom of the work area; it is zero or negative and is undone when the dial pad hides.
        /// </summary>
        private double _prevDialPadChangedDelta;


        public MainWindow()
        {
            InitializeComponent();

            TraceLevel = System.Diagnostics.TraceLevel.Verbose;
            // The embedded dial pad starts hidden; its later visibility changes drive
            // DialPadChangedSize.
            DialPad.Visibility = Visibility.Collapsed;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Runs after the base call, when the window handle exists, which a change to the
            // window's native icon needs.
            IconHelper.RemoveIcon(this);
        }

        private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            ToTrace(System.Diagnostics.TraceLevel.Warning, "MainWindow_OnLoaded - Startup MUC Service connection:" + Settings.Default.ServiceIp + ", Login:" + Settings.Default.LoginName);

            // Taken here, after layout has set the real width, rather than in the constructor.
            _orginalWidth = Width;

            // Must be hooked before any close, because MainWindow_OnClosing reads
            // Win32CloseReason.Reason to tell a user close from other reasons.
            Win32CloseReason.HookForCloseReason(this);
            
            HotKeyHandler.Click2DialHotKeyHook += HotKeyHandler_Click2DialHotKeyHook;

            ConnectionEndpoint.Service.ConnectionStateChanged += Service_ConnectionStateChanged;
            ConnectionEndpoint.Service.SessionStateChanged += Service_SessionStateChanged;
            ConnectionEndpoint.Service.UcProductChanged += Service_UCProductChanged;
            // Handlers are attached before Start so the first connection and session events are
            // not missed.
            ConnectionEndpoint.Service.Start(Properties.Settings.Default.ServiceIp, 5310, true, 30);

            DialPad.IsVisibleChanged += DialPad_IsVisibleChanged;
            ConnectionEndpoint.Lync.LyncLocationChanged += Lync_LocationChanged;

            // SettingChanging fires before the new value is stored, which is why
            // PropertiesSettingChanging reads e.NewValue and defers work that depends on the
            // stored value.
            Settings.Default.SettingChanging += PropertiesSettingChanging;
        }

        private void MainWindow_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ToTrace(System.Diagnostics.TraceLevel.Warning, "MainWindow_OnClosing, Reason:" + Win32CloseReason.Reason);
            // A close by the user that did not come from the tray Close item is cancelled and the
            // window only hides; closes with any other reason, or after ClosingWindow is set, go
            // on to full shutdown.
            if (Win32CloseReason.Reason == Win32CloseReason.CloseReason.User && !ClosingWindow)
            {
                //Stop to close and minimize to tray
                e.Cancel = true;
                Hide();
                return;
            }
            //Close all the windows that was made
            foreach (Window window in Application.Current.Windows)
            {
                // Each close is wrapped on its own so a failure in one window does not stop the
                // rest from closing or skip the shutdown steps below.
                try
                {
                    if (!window.Equals(this))
                    {
                        window.Close();
                    }
                }
                catch
                {
                }
            }
            // Handlers are removed before Stop so that state changes raised while stopping do not
            // reach a closing window.
            ConnectionEndpoint.Service.ConnectionStateChanged -= Service_ConnectionStateChanged;
            ConnectionEndpoint.Service.SessionStateChanged -= Service_SessionStateChanged;
            ConnectionEndpoint.Service.UcProductChanged -= Service_UCProductChanged;
            ConnectionEndpoint.Service.Stop();
            ConnectionEndpoint.Lync.Stop();
            TaskbarIcon.Dispose();
        }

        private void MainWindow_OnClosed(object sender, EventArgs e)
        {
            ToTrace(System.Diagnostics.TraceLevel.Warning, "MainWindow_OnClosed");
            // Position is saved in Closed, after Closing has run and the close can no longer be
            // cancelled.
            Settings.Default.MainWindowLocationTop = Top;
            Settings.Default.MainWindowLocationLeft = Left;
            Settings.Default.Save();
        }

        private void Service_UCProductChanged(UcProductType ucProduct)
        {
            // Service events may be raised off the UI thread; the handler re-invokes itself
            // synchronously on the dispatcher and the off-thread call returns, so the code below
            // always runs on the UI thread.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                   new System.Action(() => Service_UCProductChanged(ucProduct)));
                return;
            }
            
            ToTrace(System.Diagnostics.TraceLevel.Warning, "Service_UCProductChanged - " + ucProduct);
            // Each product value maps to one Restrict method; any value not listed leaves the
            // current UI as it is.
            switch (ucProduct)
            {
                //No product assigned. Delete login information and exit
                case UcProductType.None:
                    RestrictToNone();
                    break;
                case UcProductType.OneNumberMobile:
                    RestrictToOneNumberMobile();
                    break;
                case UcProductType.OneNumberMobileOptionalANumber:
                    RestrictToOneNumberMobileOptionalANumber();
                    break;
                case UcProductType.OneNumber:
                    RestrictToOneNumber();
                    break;
            }
        }

        /// <summary>
        /// Stops both endpoints, disposes the hotkeys and tray icon, clears the stored login, tells
        /// the user and ends the process, so nothing after this call runs.
        /// </summary>
        private void RestrictToNone()
        {
            ToTrace(System.Diagnostics.TraceLevel.Warning, "RestrictToNone");
            ConnectionEndpoint.Lync.Stop();
            ConnectionEndpoint.Service.Stop(); // and stop connection

            //Clean up all user settings
            _globalHotKeys.Dispose();
            TaskbarIcon.Dispose();
            SettingsView.ResetLoginSettings();
            MessageBox.Show(this, Properties.Resources.ProductNoneText, AssemblySettings.Title,
                    MessageBoxButton.OK, MessageBoxImage.Hand);
            Environment.Exit(666);
        }

        /// <summary>
        /// Starts the Lync endpoint and hides all three profile controls in MainAction.
        /// </summary>
        private void RestrictToOneNumberMobile()
        {
            ToTrace(System.Diagnostics.TraceLevel.Warning, "RestrictToOneNumberMobile - Start MS Lync Support");
            ConnectionEndpoint.Lync.Start();
            //Locked to main external number, no Profile select, no override CLI
            MainAction.ProfileSelect.Visibility = Visibility.Collapsed;
            MainAction.ProfileText.Visibility = Visibility.Collapsed;
            MainAction.ProfileAndCLIOverride.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Same as RestrictToOneNumberMobile except the CLI override control stays visible.
        /// </summary>
        private void RestrictToOneNumberMobileOptionalANumber()
        {
            ToTrace(System.Diagnostics.TraceLevel.Warning, "RestrictToOneNumberMobileOptionalANumber - Start MS Lync Support");
            ConnectionEndpoint.Lync.Start();
            //Locked to main external number, no Profile select, override CLI using A-number
            MainAction.ProfileSelect.Visibility = Visibility.Collapsed;
            MainAction.ProfileText.Visibility = Visibility.Collapsed;
            MainAction.ProfileAndCLIOverride.Visibility = Visibility.Visible;
            
        }

        /// <summary>
        /// Starts the Lync endpoint and shows every profile control.
        /// </summary>
        private void RestrictToOneNumber()
        {
            ToTrace(System.Diagnostics.TraceLevel.Warning, "RestrictToOneNumber - Start MS Lync Support");
            ConnectionEndpoint.Lync.Start();
            //No Restrictions
            MainAction.ProfileSelect.Visibility = Visibility.Visible;
            MainAction.ProfileText.Visibility = Visibility.Visible;
            MainAction.ProfileAndCLIOverride.Visibility = Visibility.Visible;
            
        }

        private void Service_ConnectionStateChanged(MUCConnectionStateChangedEvent e)
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                    new System.Action(() => Service_ConnectionStateChanged(e)));
                return;
            }

            ToTrace(System.Diagnostics.TraceLevel.Warning, "Service_ConnectionStateChanged - " + e);
            // Only Broken and Open change the tray: Broken shows an error balloon and Open hides
            // it; other states are only traced.
            switch (e.ConnectionState)
            {
                case MUCConnectionState.Broken:
                    TaskbarIcon.ShowBalloonTip(Properties.Resources.LostConnection, Properties.Resources.LostConnectionText, BalloonIcon.Error);
                    break;
                case MUCConnectionState.Open:
                    TaskbarIcon.HideBalloonTip();
                    break;
            }
        }

        private void Service_SessionStateChanged(MUCSessionStateChangedEvent e)
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                    new System.Action(() => Service_SessionStateChanged(e)));
                return;
            }

            ToTrace(System.Diagnostics.TraceLevel.Warning, "Service_SessionStateChanged - " + e);
            // The service asks for credentials with this state; the stored login name and word are
            // sent and the method returns, since the answer comes back as a later state change.
            if (e.SessionState == MUCSessionState.AuthenticationInformation)
            {
                ToTrace(System.Diagnostics.TraceLevel.Warning, "Service_SessionStateChanged - Begin Authentication, login:" + Settings.Default.LoginName);
                ConnectionEndpoint.Service.BeginAuthentication(MUCSessionContext.Normal, AssemblySettings.Title, Settings.Default.LoginName, Settings.Default.LoginWord, 45);
                return;
            }

            // Failed and passed results count only for the Normal context, which matches the
            // context passed to BeginAuthentication above.
            if (e.SessionContext == MUCSessionContext.Normal && e.SessionState == MUCSessionState.AuthenticationPassed)
            {
                ToTrace(System.Diagnostics.TraceLevel.Warning, "Service_SessionStateChanged - Authentication passed");
                // Stopping first means a repeated successful authentication replaces the
                // registered hotkeys instead of adding a second set.
                StopGlobalSystemHotkey();
                SetupGlobalSystemHotKey();
            }
            if (e.SessionContext == MUCSessionContext.Normal && e.SessionState == MUCSessionState.AuthenticationFailed)
            {
                ToTrace(System.Diagnostics.TraceLevel.Error, "Service_SessionStateChanged - Authentication failed");
            }
        }
        
        private void CanHelp(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            // The Help command is enabled only while the service reports a help URL that is not
            // blank.
            e.CanExecute = !string.IsNullOrWhiteSpace(ConnectionEndpoint.Service.HelpUrl);
        }

        private void HelpCommand(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                ToTrace(System.Diagnostics.TraceLevel.Info, "HelpCommand - Url:" + ConnectionEndpoint.Service.HelpUrl);
                // Starting a URL as a process opens it through the shell; any failure is caught
                // and traced rather than shown.
                System.Diagnostics.Process.Start(ConnectionEndpoint.Service.HelpUrl);
            }
            catch (Exception ex)
            {
                ToTrace(System.Diagnostics.TraceLevel.Error, "HelpCommand - Type:" + ex.GetType() + ", Exception:" + ex.Message);
            }
        }

        private void CanShowSettings(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            // Settings are always available, even with no connection.
            e.CanExecute = true;
        }

        private void ShowSettingsCommand(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            var settingsWindow = new SettingsWindow
                                     {
                                         CommandParameter = e.Parameter,
                                         WindowStartupLocation = WindowStartupLocation.CenterScreen,
                                     };
            // Modal, so this handler returns only after the settings window closes.
            settingsWindow.ShowDialog();
        }

        private void SetupGlobalSystemHotKey()
        {
            // A new host is bound to this window; the dial and SMS gestures are registered
            // independently, so a bad value for one still leaves the other working.
            _globalHotKeys = new HotKeyHost(this);

            var kc = new KeyGestureConverter();
            if (!string.IsNullOrWhiteSpace(ConnectionEndpoint.Service.Click2DialHotKey))
            {
                try
                {
                    // The service string is parsed as a WPF key gesture such as Ctrl+Shift+D; if
                    // the result is not a KeyGesture the cast gives null and the next line throws,
                    // which the catch traces.
                    HotKeyHandler.Click2DialHotKey = kc.ConvertFromString(ConnectionEndpoint.Service.Click2DialHotKey) as KeyGesture;
                    // The parsed gesture is also stored on HotKeyHandler before the HotKey is
                    // built from its key and modifiers.
                    _click2DialHotKey = new HotKey(HotKeyHandler.Click2DialHotKey.Key, HotKeyHandler.Click2DialHotKey.Modifiers, true);
                    _click2DialHotKey.HotKeyPressed += Click2DialGlobalHotKeyPressed;
                    _globalHotKeys.AddHotKey(_click2DialHotKey);
                }
                catch (Exception ex)
                {
                    ToTrace(System.Diagnostics.TraceLevel.Error, "SetupGlobalSystemHotKey - Click2DialHotKey - Type:" + ex.GetType() + ", Exception:" + ex.Message);
                }
            }

            if (!string.IsNullOrWhiteSpace(ConnectionEndpoint.Service.Click2SMSHotKey))
            {
                try
                {
                    // Same parsing and registration as the dial gesture, for the SMS hotkey.
                    HotKeyHandler.Click2SMSHotKey = kc.ConvertFromString(ConnectionEndpoint.Service.Click2SMSHotKey) as KeyGesture;
                    _click2SMSHotKey = new HotKey(HotKeyHandler.Click2SMSHotKey.Key, HotKeyHandler.Click2SMSHotKey.Modifiers, true);
                    _click2SMSHotKey.HotKeyPressed += Click2SMSGlobalHotKeyPressed;
                    _globalHotKeys.AddHotKey(_click2SMSHotKey);
                }
                catch (Exception ex)
                {
                    ToTrace(System.Diagnostics.TraceLevel.Error, "SetupGlobalSystemHotKey - Click2SMSHotKey - Type:" + ex.GetType() + ", Exception:" + ex.Message);
                }
            }
        }

        private void StopGlobalSystemHotkey()
        {
            // Nothing was registered yet, so there is nothing to release.
            if (_globalHotKeys == null)
            {
                return;
            }
            // Unsubscribing first stops a press racing with teardown from reaching the handlers.
            _click2DialHotKey.HotKeyPressed -= Click2DialGlobalHotKeyPressed;
            _click2SMSHotKey.HotKeyPressed -= Click2SMSGlobalHotKeyPressed;
            _globalHotKeys.RemoveHotKey(_click2DialHotKey);
            _globalHotKeys.RemoveHotKey(_click2SMSHotKey);
            _globalHotKeys.Dispose();
        }

        private void Click2SMSGlobalHotKeyPressed(object sender, HotKeyEventArgs e)
        {
            //Problem:Global hotkeys can lock keys, that why this hack to send ctrl+c to the application
            //with the key down, making this application send a ctrl+c to another application.
            ToTrace(System.Diagnostics.TraceLevel.Verbose, "Click2SMSGlobalHotKeyPressed - Send Ctrl+C to active program");
            // Sends Ctrl+C to the foreground program so that its current selection lands on the
            // clipboard.
            SendInput.SendCtrlC();

            // A one-shot 500 ms timer gives the other program time to answer the copy before the
            // clipboard is read.
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500),
            };
            timer.Tick += Click2SMSGlobalHotKeyPressed_Tick;
            timer.Start();
        }

        private void Click2SMSGlobalHotKeyPressed_Tick(object sender, EventArgs e)
        {
            // The timer is stopped and its handler removed so it fires exactly once and can be
            // collected.
            var timer = (DispatcherTimer)sender;
            timer.Stop();
            timer.Tick -= Click2SMSGlobalHotKeyPressed_Tick;
            try
            {
                var text = Clipboard.GetText();
                // Clearing after reading keeps the copied text from being picked up by a later
                // hotkey press.
                Clipboard.Clear();
                // Clipboard access can throw while another program holds it open; such failures
                // are traced and the press is dropped.
                HotKeyHandler.OnClick2SMSHotKeyHook(this, text);
            }
            catch (Exception ex)
            {
                ToTrace(System.Diagnostics.TraceLevel.Error, "Click2SMSGlobalHotKeyPressed_Tick - Type:" + ex.GetType() + ", Exception:" + ex.Message);
            }
        }
        private void Click2DialGlobalHotKeyPressed(object sender, HotKeyEventArgs e)
        {
            //Problem:Global hotkeys can lock keys, that why this hack to send ctrl+c to the application
            //with the key down, making this application send a ctrl+c to another application.
            ToTrace(System.Diagnostics.TraceLevel.Verbose, "Click2DialGlobalHotKeyPressed - Send Ctrl+C to active program");
            // Same copy-then-wait sequence as the SMS hotkey, ending in the dial hook instead.
            SendInput.SendCtrlC();

            var timer = new DispatcherTimer
                            {
                                Interval = TimeSpan.FromMilliseconds(500),
                            };
            timer.Tick += Click2DialGlobalHotKeyPressed_Tick;
            timer.Start();
        }

        private void Click2DialGlobalHotKeyPressed_Tick(object sender, EventArgs e)
        {
            var timer = (DispatcherTimer)sender;
            timer.Stop();
            timer.Tick -= Click2DialGlobalHotKeyPressed_Tick;
            try
            {
                var text = Clipboard.GetText();
                Clipboard.Clear();
                // The source is passed as GlobalHotKeyPressed so the dial pad can tell this path
                // from other triggers of the same hook.
                HotKeyHandler.OnClick2DialHotKeyHook(this, HotKeyHandler.HotKeySource.GlobalHotKeyPressed, text);
            }
            catch (Exception ex)
            {
                ToTrace(System.Diagnostics.TraceLevel.Error, "Click2DialGlobalHotKeyPressed_Tick - Type:" + ex.GetType() + ", Exception:" + ex.Message);
            }
        }

        private void PropertiesSettingChanging(object sender, System.Configuration.SettingChangingEventArgs e)
        {
            // Only the FloatingMainWindow setting matters here; 0 means the window is not docked,
            // any other value leaves the docked path.
            if (e.SettingName == "FloatingMainWindow")
            {
                // Turning docking off closes the floating dial pad and restores the width saved at
                // load.
                if ((int)e.NewValue == 0)
                {
                    //Ensure to close the dialpad window when change to false
                    if (_dialPadWindow != null)
                    {
                        _dialPadWindow.Close();
                    }
                    Width = _orginalWidth;
                }
                else
                {
                    //Ensure the dialpad is not visible when change from false to true
                    if (DialPad.Visibility == Visibility.Visible)
                    {
                        DialPad.Visibility = Visibility.Collapsed;
                    }
                    // Deferred to ApplicationIdle because the new value is not stored yet;
                    // Lync_LocationChanged checks the stored setting and would return early if run
                    // now.
                    Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new System.Action(() => Lync_LocationChanged("lync", ConnectionEndpoint.Lync.CurrentLyncWindowHandle, ConnectionEndpoint.Lync.CurrentLyncRect, ConnectionEndpoint.Lync.CurrentLyncShowCmd)));
                }
            }
        }

        private void HotKeyHandler_Click2DialHotKeyHook(object sender, HotKeyHandler.HotKeySource hotKeySource, string text)
        {
            // Dial requests are ignored unless the connection is open and authentication has
            // passed.
            if (ConnectionEndpoint.Service.ConnectionState != MUCConnectionState.Open ||
                ConnectionEndpoint.Service.SessionState != MUCSessionState.AuthenticationPassed)
            {
                return;
            }
            // Without docking the text is not used; the main window is simply brought forward.
            if (Settings.Default.FloatingMainWindow == 0)
            {
                BringMainWindowToFront();
                return;
            }
            if (_dialPadWindow == null)
            {
                ToTrace(System.Diagnostics.TraceLevel.Info, "HotKeyHandler_Click2DialHotKeyHook - Open new DialPadWindow");
                _dialPadWindow = new DialPadWindow
                {
                    Topmost = true,
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                };
                // Clearing the field on close makes the next hotkey create a fresh window instead
                // of showing a closed one.
                _dialPadWindow.Closed += (o, args) => { _dialPadWindow = null; };
                _dialPadWindow.Show();
                // The text is handed over after Show so the new window's dial pad is loaded.
                _dialPadWindow.DialPad.ChoiceCallPath(hotKeySource, text);
                return;
            }
            ToTrace(System.Diagnostics.TraceLevel.Warning, "HotKeyHandler_Click2DialHotKeyHook - Show DialPadWindow");
            // An existing window is shown and activated again, since it may have been hidden or
            // sit behind other windows.
            _dialPadWindow.Show();
            _dialPadWindow.Activate();
            _dialPadWindow.DialPad.ChoiceCallPath(hotKeySource, text);
        }

        private void DialPad_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ToTrace(System.Diagnostics.TraceLevel.Info, "DialPad_IsVisibleChanged -  Property:" + e.Property + " Value:" + e.NewValue);
            // Resizing is deferred to ApplicationIdle so Height already reflects the dial pad's
            // new visibility.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new System.Action(() => DialPadChangedSize((bool)e.NewValue)));
        }

        private void DialPadChangedSize(bool isDialPadVisible)
        {
            // Example: Top 500, Height 700 and a work area 1040 high give a bottom of 1200, so the
            // offset becomes -160 and Top moves to 340. Hiding then sets Top to 500 again and
            // resets the offset to 0. A window that already fits keeps its current offset.
            if (isDialPadVisible)
            {
                var deltaBottom = Top + Height;
                if (deltaBottom > SystemParameters.WorkArea.Height)
                {
                    _prevDialPadChangedDelta = SystemParameters.WorkArea.Height - deltaBottom;
                    Top = Top + _prevDialPadChangedDelta;
                }
            }
            else
            {
                Top = Top - _prevDialPadChangedDelta;
                _prevDialPadChangedDelta = 0;
            }
        }
        private void BringMainWindowToFront()
        {
            // Show, Normal state and Activate together bring back a window that was hidden to the
            // tray or minimized.
            Show();
            WindowState = WindowState.Normal;
            Activate();
            // Both borders are collapsed and then made visible again within this one call.
            MainAction.MakeCallWinFormBorder.Visibility = Visibility.Collapsed;
            MainAction.SendSMSWinFormBorder.Visibility = Visibility.Collapsed;
            MainAction.MakeCallWinFormBorder.Visibility = Visibility.Visible;
            MainAction.SendSMSWinFormBorder.Visibility = Visibility.Visible;
            // Re-docks under the Lync window once layout is idle, using the endpoint's last known
            // handle, rectangle and show state.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new System.Action(() => Lync_LocationChanged("lync", ConnectionEndpoint.Lync.CurrentLyncWindowHandle, ConnectionEndpoint.Lync.CurrentLyncRect, ConnectionEndpoint.Lync.CurrentLyncShowCmd)));
        }

        private void TaskbarIcon_OnTrayLeftMouseUp(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            BringMainWindowToFront();
        }

        private void OpenMainWindow_OnClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            BringMainWindowToFront();
        }

        private void CloseMainWindow_OnClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Marks the close as intended so MainWindow_OnClosing does not turn it into a hide.
            ClosingWindow = true;
            Close();
        }

        private void LogoutMainWindow_OnClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            SettingsView.LogoutMainWindow();
        }

        private void Lync_LocationChanged(string lyncProcessName, IntPtr lyncWindowHandle, Rect lyncRect, Win32GetWindow.ShowWindowCommands showCmd)
        {
            // Docking applies only when FloatingMainWindow is 1; an empty rectangle or a zero
            // handle also leave the window where it is.
            if (Settings.Default.FloatingMainWindow != 1)
            {
                return;
            }
            if (lyncRect.IsEmpty)
            {
                return;
            }
            if (lyncWindowHandle == IntPtr.Zero)
            {
                return;
            }
            // The checks above run on any thread, and only a position change that passes them is
            // moved to the UI thread.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                    new System.Action(() => Lync_LocationChanged(lyncProcessName, lyncWindowHandle, lyncRect, showCmd)));
                return;
            }
            // Example: a Lync rectangle with Bottom 600, Left 100 and Width 400, a border width of
            // 1, a resize frame of 4 and no dial pad offset gives Top 601, Left 101 and Width 394.
            Top = lyncRect.Bottom + _prevDialPadChangedDelta + SystemParameters.BorderWidth;
            try
            {
                //Ignore errors
                Left = lyncRect.Left + SystemParameters.ResizeFrameVerticalBorderWidth - 3;
                Width = lyncRect.Width - SystemParameters.ResizeFrameVerticalBorderWidth - 2;
            }
            catch (Exception)
            {
            }
            ToTrace(System.Diagnostics.TraceLevel.Warning, "Lync_LocationChanged - Lync = Top:" + lyncRect.Top +
                ",Bottom:" + lyncRect.Bottom + ",Left:" + lyncRect.Left + ",Width:" + lyncRect.Width + ",Height:" + lyncRect.Height + ", Show:" + showCmd +
                " App = Top:" + Top + "(D:" + _prevDialPadChangedDelta + "),Left:" + Left + ",Width:" + Width);
            // Hidden, normal and maximized Lync windows all give a normal window placed against
            // the Lync handle once idle; a minimized Lync window minimizes this one; any other
            // command changes nothing.
            switch (showCmd)
            {
                case Win32GetWindow.ShowWindowCommands.Hide:
                case Win32GetWindow.ShowWindowCommands.Normal:
                case Win32GetWindow.ShowWindowCommands.Maximized:
                    WindowState = WindowState.Normal;
                    Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new System.Action(() => Win32GetWindow.SetWindowPosition(this, lyncWindowHandle)));
                    break;
                case Win32GetWindow.ShowWindowCommands.Minimized:
                    WindowState = WindowState.Minimized;
                    break;
            }

        }
    }
}
