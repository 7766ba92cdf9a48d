/*
 * Code-behind for a dial pad that builds a number in the DialInput text box and leaves dialing to
 * a DialPadViewModel taken from the DataContext. Key buttons insert characters at a remembered
 * caret position, and holding the 0 key for over a second enters '+'. ChoiceCallPath routes hotkey
 * or drag-drop text. With Lync signed in, an email address is resolved to contact endpoints by URI
 * or by an asynchronous search; one endpoint is dialed directly, and otherwise a picker window
 * opens. Otherwise the text is dialed as a number. Call-state events toggle the progress indicator
 * and can close the hosting window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MUC.Common;
using MUC.Common.NumberConverting;
using MUC.Implementation;
using MUC.Properties;
using MUC.ViewModel;
using static Belverex.MUCConsumer;

namespace MUC.View
{
    /// <summary>
    /// Interaction logic for DialPadView.xaml
    /// </summary>
    public partial class DialPadView
    {
        public TraceLevel TraceLevel { get; set; }

        /// <summary>
        /// TraceLevel values rise from Off through Error, Warning and Info to Verbose. With Info
        /// set, Error, Warning and Info messages are logged and Verbose ones are dropped.
        /// </summary>
        internal void ToTrace(TraceLevel infoLevel, string message)
        {
            if (TraceLevel == TraceLevel.Off)
            {
                return;
            }
            // If the current TraceLevel is equal or higher, trace
            if (TraceLevel >= infoLevel)
            {
                MUC.Common.FileLogging.Log.ProgramTraceLog(infoLevel, this.ToString(), message);
            }
        }

        public override string ToString()
        {
            return string.Format("DialPadView");
        }

        #region Fields

        /// <summary>
        /// Read from the DataContext once, in the constructor. The DataContext must therefore
        /// already be a DialPadViewModel after InitializeComponent, and a later DataContext change
        /// is not picked up.
        /// </summary>
        private readonly DialPadViewModel _viewModel;
        /// <summary>
        /// Insertion point for key-button input. It is saved when the text box loses focus, which a
        /// key click causes, and advanced by one per inserted character.
        /// </summary>
        private int _dialInputCaretIndex;
        /// <summary>
        /// When the 0 key was pressed; compared against the release time.
        /// </summary>
        private DateTime _dialInput0MouseDown;

        #endregion Fields

        #region Constructors

        public DialPadView()
        {
            InitializeComponent();
            // Verbose makes every message that reaches ToTrace get logged.
            TraceLevel = TraceLevel.Verbose;

            _viewModel = DataContext as DialPadViewModel;

            DialInputClicks();
            // Subscribes through _viewModel, so it must run after the assignment above.
            CallStateEvents();
        }

        #endregion Constructors

        private void DialPadView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Only the in-band instance restyles the headline and listens for the click-to-dial
            // hotkey.
            if (Tag as string == "InbandDialPadView")
            {
                MakeCallHeadline.Style = FindResource("Headline") as Style;
                HotKeyHandler.Click2DialHotKeyHook += HotKeyHandler_Click2DialHotKeyHook;
            }
            DialInput.Focus();
        }

        private void DialPadView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Removing a handler that was never added has no effect, so this is harmless for other
            // instances. The view model's dispose command runs on every unload.
            HotKeyHandler.Click2DialHotKeyHook -= HotKeyHandler_Click2DialHotKeyHook;
            _viewModel.DisposeCommand.Execute(null);
        }

        #region DialPad

        /// <summary>
        /// The 0 key uses preview mouse down and up instead of Click, so that the length of the
        /// press can be measured.
        /// </summary>
        private void DialInputClicks()
        {
            DialInput1.Click += DialInput_Click;
            DialInput2.Click += DialInput_Click;
            DialInput3.Click += DialInput_Click;
            DialInput4.Click += DialInput_Click;
            DialInput5.Click += DialInput_Click;
            DialInput6.Click += DialInput_Click;
            DialInput7.Click += DialInput_Click;
            DialInput8.Click += DialInput_Click;
            DialInput9.Click += DialInput_Click;
            DialInputMultiply.Click += DialInput_Click;
            DialInput0.PreviewMouseDown += DialInput0_MouseDown;
            DialInput0.PreviewMouseUp += DialInput0_MouseUp;
            DialInputHash.Click += DialInput_Click;
        }

        private void DialInput_OnLostFocus(object sender, RoutedEventArgs e)
        {
            // Clicking a key button takes focus from the text box, so the caret is saved here,
            // before the click handler inserts text.
            _dialInputCaretIndex = DialInput.CaretIndex;
        }

        private void DialInputAppend(string value)
        {
            if (string.IsNullOrEmpty(DialInput.Text))
            {
                // Empty text takes a plain append, and the saved index still advances by one.
                DialInput.AppendText(value);
                _dialInputCaretIndex++;
            }
            else
            {
                // The text may have shrunk since the index was saved, by typing or Clear, so the
                // index is clamped to the length before Insert. Example: text '1234', saved index
                // 2, key '5' gives '12534' and index 3, so the next key lands after the '5'.
                _dialInputCaretIndex = Math.Min(_dialInputCaretIndex, DialInput.Text.Length);
                DialInput.Text = DialInput.Text.Insert(_dialInputCaretIndex, value);
                _dialInputCaretIndex++;
            }

        }
        private void DialInput_Click(object sender, RoutedEventArgs e)
        {
            var value = string.Empty;
            // Marking the event handled stops the Click from bubbling further up the element tree.
            e.Handled = true;

            // Each branch compares the source with one key button. A source that matches none
            // inserts an empty string.
            if (e.Source.Equals(DialInput1))
            {
                value = "1";
            }
            else if (e.Source.Equals(DialInput2))
            {
                value = "2";
            }
            else if (e.Source.Equals(DialInput3))
            {
                value = "3";
            }
            else if (e.Source.Equals(DialInput4))
            {
                value = "4";
            }
            else if (e.Source.Equals(DialInput5))
            {
                value = "5";
            }
            else if (e.Source.Equals(DialInput6))
            {
                value = "6";
            }
            else if (e.Source.Equals(DialInput7))
            {
                value = "7";
            }
            else if (e.Source.Equals(DialInput8))
            {
                value = "8";
            }
            else if (e.Source.Equals(DialInput9))
            {
                value = "9";
            }
            else if (e.Source.Equals(DialInput0))
            {
                value = "0";
            }
            else if (e.Source.Equals(DialInputMultiply))
            {
                value = "*";
            }
            else if (e.Source.Equals(DialInputHash))
            {
                value = "#";
            }
            DialInputAppend(value);
        }

        private void DialInputClear_Click(object sender, RoutedEventArgs e)
        {
            // Clearing resets the saved insertion point to the start, as well as emptying the
            // text.
            _dialInputCaretIndex = 0;
            DialInput.Text = string.Empty;
        }

        private void DialInput0_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _dialInput0MouseDown = DateTime.Now;
        }

        private void DialInput0_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Press duration. Pressed at 10.0 s and released at 11.4 s gives 1.4 s, which is over
            // one second, so '+' is entered; a quick tap enters '0'.
            var ts = DateTime.Now - _dialInput0MouseDown;
            
            var value = "0";
            if (ts.TotalSeconds > 1)
            {
                value = "+";
            }
            DialInputAppend(value);
        }

        private void HotKeyHandler_Click2DialHotKeyHook(object sender, MUC.Common.HotKeyHandler.HotKeySource hotKeySource, string text)
        {
            
            // Only the in-band instance reacts, and only while FloatingMainWindow is 0.
            if (Tag as string == "InbandDialPadView" && Settings.Default.FloatingMainWindow == 0)
            {
                ChoiceCallPath(hotKeySource, text);
            }
        }

        /// <summary>
        /// Non-blank text becomes a call. Blank text toggles the in-band pad's visibility instead.
        /// </summary>
        public void ChoiceCallPath(MUC.Common.HotKeyHandler.HotKeySource hotKeySource, string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                // With Lync not signed in, any non-blank text is dialed directly as a number.
                if (ConnectionEndpoint.Lync.ConnectionState == Microsoft.Lync.Model.ClientState.SignedIn)
                {
                    // DragDrop and GlobalHotKeyPressed take identical paths. Any other
                    // HotKeySource does nothing while Lync is signed in.
                    if (hotKeySource == Common.HotKeyHandler.HotKeySource.DragDrop)
                    {
                        if (Converting.IsValidEmailAddress(text))
                        {
                            ToTrace(TraceLevel.Info, "ChoiceCallPath - (ONENUMBER/Lync) Get Contact Endpoints for :" + text);
                            var contactEndpoints = ConnectionEndpoint.Lync.GetContactEndpointsByUri(text);
                            // Endpoints found by URI are used at once. An empty result falls back
                            // to an asynchronous directory search.
                            if (contactEndpoints.Length > 0)
                            {
                                StartMobileCall(text, contactEndpoints);
                            }
                            else
                            {
                                ToTrace(TraceLevel.Info, "ChoiceCallPath - (ONENUMBER/Lync) Begin Search Contact Endpoints for :" + text);
                                ConnectionEndpoint.Lync.GetContactEndpointsBySearch(text, strings =>
                                {
                                    ToTrace(TraceLevel.Info, "ChoiceCallPath - (ONENUMBER/Lync) End Search Contact Endpoints for :" + text);
                                    contactEndpoints = strings;
                                    // BeginInvoke queues StartMobileCall on the UI thread, because
                                    // it changes Visibility and may open a modal window.
                                    Application.Current.Dispatcher.BeginInvoke((Action) (() =>
                                    {
                                        StartMobileCall(text, contactEndpoints);
                                    }));
                                });
                            }
                        }
                        else
                        {
                            // Text that is not an email address is dialed as a number.
                            ToTrace(TraceLevel.Info, "ChoiceCallPath - (ONENUMBER) Mobile Call to:" + text);
                            MobileCall(text);
                        }
                    }
                    else if (hotKeySource == MUC.Common.HotKeyHandler.HotKeySource.GlobalHotKeyPressed)
                    {
                        if (Converting.IsValidEmailAddress(text))
                        {
                            ToTrace(TraceLevel.Info, "ChoiceCallPath - (ONENUMBER/Lync) Get Contact Endpoints for :" + text);
                            var contactEndpoints = ConnectionEndpoint.Lync.GetContactEndpointsByUri(text);
                            if (contactEndpoints.Length > 0)
                            {
                                StartMobileCall(text, contactEndpoints);
                            }
                            else
                            {
                                ToTrace(TraceLevel.Info, "ChoiceCallPath - (ONENUMBER/Lync) Begin Search Contact Endpoints for :" + text);
                                ConnectionEndpoint.Lync.GetContactEndpointsBySearch(text, (strings) =>
                                {
                                    ToTrace(TraceLevel.Info, "ChoiceCallPath - (ONENUMBER/Lync) End Search Contact Endpoints for :" + text);
                                    contactEndpoints = strings;
                                    Application.Current.Dispatcher.BeginInvoke((Action) (() =>
                                    {
                                        StartMobileCall(text, contactEndpoints);
                                    }));
                                });
                            }
                        }
                        else
                        {
                            ToTrace(TraceLevel.Info, "ChoiceCallPath - (ONENUMBER) Mobile Call to:" + text);
                            MobileCall(text);
                        }
                    }
                }
                else
                {
                    ToTrace(TraceLevel.Info, "ChoiceCallPath - (MOBILE) Mobile Call to:" + text);
                    MobileCall(text);
                }
            }
            else
            {
                if (Tag as string == "InbandDialPadView" && Settings.Default.FloatingMainWindow == 0)
                {
                    // The toggle is allowed only when there is no CSTA state yet or the last call
                    // has cleared, so an active call cannot be hidden this way.
                    if (ConnectionEndpoint.Service.SimpleCSTAState == null || ConnectionEndpoint.Service.SimpleCSTAState.CallState == MUCSimpleCallState.ConnectionCleared)
                    {
                        Visibility = Visibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
        }

        /// <summary>
        /// Exactly one endpoint is dialed directly. Zero or several endpoints open a topmost, modal
        /// LyncCallNumberWindow, owned by and centred on this view's window.
        /// </summary>
        private void StartMobileCall(string text, string[] contactEndpoints)
        {
            if (contactEndpoints.Length == 1)
            {
                ToTrace(TraceLevel.Info, "ChoiceCallPath - (ONENUMBER/Lync) Mobile Call to:" + contactEndpoints[0]);
                MobileCall(contactEndpoints[0]);
            }
            else
            {
                ToTrace(TraceLevel.Info, "ChoiceCallPath - (ONENUMBER/Lync) There is " + contactEndpoints.Length + " contact endpoint for " + text);
                var view = new LyncCallNumberWindow
                {
                    Topmost = true
                    ,
                    Owner = Window.GetWindow(this)
                    ,
                    WindowStartupLocation=WindowStartupLocation.CenterOwner
                    ,
                    ContactEndpoints = contactEndpoints
                };

                
                // ShowDialog returns false or null on cancel. On confirm, the chosen endpoint is
                // read back from the window's Tag.
                if (view.ShowDialog() ?? false)
                {
                    var numberToCall = view.Tag as string;
                    ToTrace(TraceLevel.Info, "ChoiceCallPath - (ONENUMBER/Lync) Mobile Call to:" + numberToCall);
                    MobileCall(numberToCall);
                }
            }
        }


        /// <summary>
        /// Makes the pad visible and reduces the text to digits with the converter. The call starts
        /// only if the view model allows it; otherwise the number just stays in the view model's
        /// DialInput.
        /// </summary>
        private void MobileCall(string text)
        {
            Visibility = Visibility.Visible;
            _viewModel.DialInput = Converting.FixDialToDestinationStipAllExceptNumbers(text);
            if (_viewModel.CanMakeCall)
            {
                _viewModel.MakeCallCommand.Execute(null);
            }
        }

        private void CallStateEvents()
        {
            _viewModel.CallStateChanged += ViewModel_CallStateChanged;
        }

        private void ViewModel_CallStateChanged(MUCSimpleCSTAStateChangedEvent e)
        {
            ToTrace(TraceLevel.Info, "ViewModel_CallStateChanged:" + e);
            // The progress indicator shows in every call state except cleared and established.
            if (e.CallState == MUCSimpleCallState.ConnectionCleared || e.CallState == MUCSimpleCallState.Established)
            {
                CallProgress.Visibility = Visibility.Collapsed;
            }
            else
            {
                CallProgress.Visibility = Visibility.Visible;
            }

            // An instance with no Tag closes its hosting window when the call clears. Tagged
            // instances stay open.
            if (Tag == null && e.CallState == MUCSimpleCallState.ConnectionCleared)
            {
                var parentWindow = Window.GetWindow(this);
                if (parentWindow != null)
                {
                    ToTrace(TraceLevel.Info, "ViewModel_CallStateChanged - Close Window");
                    parentWindow.Close();
                }
            }
        }

        #endregion DialPad
    }
}
