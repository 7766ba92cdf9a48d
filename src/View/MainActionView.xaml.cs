/*
 * Hosts the main call and SMS buttons, each present as both a WPF control and a Windows Forms
 * control, and routes their clicks, text drops, hot keys and external command lines into either a
 * dial request on HotKeyHandler or a new SMS window. Loading the view subscribes it to the SMS hot
 * key, to command lines signalled by App and to call-state changes from the connection service.
 * Call-state events can arrive off the UI thread and are marshalled back before the call buttons
 * are enabled or disabled. All paths that open an SMS window go through ShowSMSWindow, so each
 * request gets its own window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MUC.Common;
using static MUC.Common.FileLogging;
using static Belverex.MUCConsumer;
using Button = System.Windows.Forms.Button;
using MUC.Properties;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace MUC.View
{
    /// <summary>
    /// Interaction logic for MainActionView.xaml
    /// </summary>
    public partial class MainActionView : UserControl
    {
        public TraceLevel TraceLevel { get; set; }

        /// <summary>
        /// Writes to the program trace log only when the message level is within the view's level.
        /// With Verbose (4) set by the constructor every level passes; with Warning (2) an Info (3)
        /// message is dropped, and Off suppresses everything.
        /// </summary>
        internal void ToTrace(TraceLevel infoLevel, string message)
        {
            if (TraceLevel == TraceLevel.Off)
            {
                return;
            }
            if (TraceLevel >= infoLevel)
            {
                Log.ProgramTraceLog(infoLevel, this.ToString(), message);
            }
        }

        public override string ToString()
        {
            return string.Format("MainActionView");
        }

        public MainActionView()
        {
            InitializeComponent();
            TraceLevel = TraceLevel.Verbose;
        }

        private void MainActionView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Hooks up hot key, command line and call-state sources only once the control is
            // loaded, so their handlers can rely on the visual tree and the owning window.
            HotKeyHandler.Click2SMSHotKeyHook += this.HotKeyHandler_Click2SMSHotKeyHook;
   
            App.SignalExternalCommandLine += App_SignalExternalCommandLine;
            Implementation.ConnectionEndpoint.Service.SimpleCSTAStateChanged += Service_SimpleCSTAStateChanged;
                
            InitWinFormButtons();
        }

        private void InitWinFormButtons()
        {
            // Removes the flat border and sets the icons on the Windows Forms twins of the WPF
            // buttons.
            SendSMSWinForm.FlatAppearance.BorderSize = 0;
            SendSMSWinForm.Image = Properties.Resources.SMSSpeechBubble32x32;
            MakeCallWinForm.FlatAppearance.BorderSize = 0;
            MakeCallWinForm.Image = Properties.Resources.TelephoneIcon32x32;
        }


        private void Service_SimpleCSTAStateChanged(MUCSimpleCSTAStateChangedEvent e)
        {
            // Re-enters this handler on the UI thread through a synchronous Render-priority
            // Invoke, since button state may only be touched there.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => Service_SimpleCSTAStateChanged(e)));
            }
            else
            {
                // Dialling is allowed only once the previous connection is cleared; any other call
                // state disables both the WPF and the Windows Forms call button together.
                MakeCall.IsEnabled = (e.CallState == MUCSimpleCallState.ConnectionCleared);
                MakeCallWinForm.Enabled = (e.CallState == MUCSimpleCallState.ConnectionCleared);
            }
        }

        private void MakeCall_OnClick(object sender, RoutedEventArgs e)
        {
            // A plain click dials with an empty number and ButtonPressed as the source, leaving
            // HotKeyHandler to decide what to dial.
            HotKeyHandler.OnClick2DialHotKeyHook(this, HotKeyHandler.HotKeySource.ButtonPressed, string.Empty);
        }

        private void SendSMS_OnClick(object sender, RoutedEventArgs e)
        {
            // Marks the routed click handled so it does not bubble further up the tree.
            e.Handled = true;
            this.ShowSMSWindow(string.Empty);
        }


        private void HotKeyHandler_Click2SMSHotKeyHook(object sender, string text)
        {
            ShowSMSWindow(text);
        }

        private void ShowSMSWindow(string text)
        {
            // Each call creates a separate modeless window, topmost and centred on the window
            // hosting this view, pre-filled with the given text, which may be empty.
            var smsWindow = new SMSWindow()
            {
                SMSContent = text,
                Topmost = true,
                Owner = Window.GetWindow(this),
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            };
            ToTrace(TraceLevel.Info, "Create new SMS Window - Raw SMSContent:[" + text + "]");
            smsWindow.Show();
        }

        private void MakeCallAndSendSMS_OnDragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
            // Accepts a drag as a copy only when it carries one of the three text formats;
            // anything else shows the no-drop cursor. Handled stops default handling from
            // replacing the effect.
            if (e.Data.GetDataPresent(DataFormats.StringFormat) || e.Data.GetDataPresent(DataFormats.UnicodeText) || e.Data.GetDataPresent(DataFormats.Text))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void MakeCallAndSendSMS_OnDrop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            // The first format present, tested in the order string, Unicode text, plain text,
            // chooses the branch; null or whitespace-only results are ignored below.
            string draggedInString = null;
            if (e.Data.GetDataPresent(DataFormats.StringFormat))
            {
                draggedInString = e.Data.GetData(DataFormats.StringFormat, true) as string;
            } else if (e.Data.GetDataPresent(DataFormats.UnicodeText))
            {
                draggedInString = e.Data.GetData(DataFormats.StringFormat, true) as string;
            } else if (e.Data.GetDataPresent(DataFormats.Text))
            {
                draggedInString = e.Data.GetData(DataFormats.StringFormat, true) as string;
            }

            if (!string.IsNullOrWhiteSpace(draggedInString))
            {
                // The sender tells which button received the drop: the call button dials with
                // DragDrop as the source, the SMS button opens an SMS window with the dropped
                // text.
                if (sender.Equals(MakeCall))
                {
                    HotKeyHandler.OnClick2DialHotKeyHook(sender, HotKeyHandler.HotKeySource.DragDrop, draggedInString);
                }
                else if (sender.Equals(SendSMS))
                {
                    ShowSMSWindow(draggedInString);
                }
            }

        }

        private void MakeCallWinForm_OnDragOver(object sender, System.Windows.Forms.DragEventArgs e)
        {
            // Windows Forms equivalent of the WPF drag-over check; the format names are matched as
            // plain strings, with "System.String" being the name of the string format.
            e.Effect = e.Data.GetFormats().Any(f => f == "System.String" || f == "UnicodeText" || f == "Text") ? System.Windows.Forms.DragDropEffects.Copy : System.Windows.Forms.DragDropEffects.None;
        }

        private void MakeCallWinForm_OnDragDrop(object sender, System.Windows.Forms.DragEventArgs e)
        {
            string draggedInString = null;
            if (e.Data.GetFormats().Any(f => f == "System.String"))
            {
                draggedInString = e.Data.GetData("System.String", true) as string;
            }
            else if (e.Data.GetFormats().Any(f => f == "UnicodeText"))
            {
                draggedInString = e.Data.GetData("UnicodeText", true) as string;
            }
            else if (e.Data.GetFormats().Any(f => f == "Text"))
            {
                draggedInString = e.Data.GetData("Text", true) as string;
            }

            if (!string.IsNullOrWhiteSpace(draggedInString))
            {
                // The sender can only be one of the two buttons, so at most one of these two
                // branches runs.
                if (sender.Equals(MakeCallWinForm))
                {
                    HotKeyHandler.OnClick2DialHotKeyHook(sender, HotKeyHandler.HotKeySource.DragDrop, draggedInString);
                }
                if (sender.Equals(SendSMSWinForm))
                {
                    ShowSMSWindow(draggedInString);
                }
            }
        }

        private void SendSMSWinForm_OnClick(object sender, EventArgs e)
        {
            ShowSMSWindow(string.Empty);
        }

        private void MakeCallWinForm_OnClick(object sender, EventArgs e)
        {
            HotKeyHandler.OnClick2DialHotKeyHook(this, HotKeyHandler.HotKeySource.ButtonPressed, string.Empty);
        }

        private void App_SignalExternalCommandLine(string arg, IList<string> args)
        {
            try
            {
                // Command lines can be signalled from another thread, so the handler re-runs
                // itself synchronously on the UI thread.
                if (!Application.Current.Dispatcher.CheckAccess())
                {
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => this.App_SignalExternalCommandLine(arg, args)));
                }
                else
                {
                    var match = Regex.Match(arg, @"/MakeCall\sContacts=<sip:(?<sip>[\w-\.]+@([\w-]+\.)+[\w-]{2,10})>");
                    if (match.Success)
                    {
                        var sip = match.Groups["sip"].Value;
                        if (!string.IsNullOrWhiteSpace(sip))
                        {
                            HotKeyHandler.OnClick2DialHotKeyHook(this, HotKeyHandler.HotKeySource.DragDrop, sip);
                        }
                    }

                    // Tested independently of the /MakeCall match, so a single argument containing
                    // both commands both dials and opens an SMS window.
                    match = Regex.Match(arg, @"/SendSMS\sContacts=<sip:(?<sip>[\w-\.]+@([\w-]+\.)+[\w-]{2,10})>");
                    if (match.Success)
                    {
                        var sip = match.Groups["sip"].Value;
                        if (!string.IsNullOrWhiteSpace(sip))
                        {
                            ShowSMSWindow(sip);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in parsing or dispatching is only traced at Error level, not shown
                // to the user.
                ToTrace(TraceLevel.Error, string.Format("App_SignalExternalCommandLine - Type:{0}, Exception:{1}",ex.GetType(),ex.Message));
            }
        }
    }
}
