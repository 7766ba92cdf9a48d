/*
 * Holds the state of an SMS compose view and sends one text to a comma-separated list of numbers.
 * Setting the recipients, content or sending flag recomputes CanSendSMS on the UI thread and
 * refreshes SendSMSCommand. SendSMS validates every number, sets SendingSMS, then starts
 * SendSMSContentTask on a background task that normalizes the numbers, sends to each in turn
 * through ConnectionEndpoint.Service and collects failures into SendingFaildOn. A run with no
 * failures raises SendingCompleted on the UI thread. The constructor subscribes to session state
 * changes, and DisposeCommand removes that subscription.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using MUC.Common.NumberConverting;
using MUC.Framework;
using MUC.Implementation;
namespace MUC.ViewModel
{
    public class SMSViewModel : ViewModelBase
    {
        private string _smsTo = string.Empty;
        private string _smsContent = string.Empty;
        private bool   _smsToError;
        private string[] _sendingFaildOn = new string[0];
        private bool   _sendingSMS;
        private bool   _sendingDone;

        public TraceLevel TraceLevel { get; set; }

        /// <summary>
        /// Logs when the configured level is at least the message level; with Info set, Error,
        /// Warning and Info messages are written and Verbose is dropped.
        /// </summary>
        internal void ToTrace(TraceLevel infoLevel, string message)
        {
            if (TraceLevel == TraceLevel.Off) return;
            if (TraceLevel >= infoLevel)
                Common.FileLogging.Log.ProgramTraceLog(infoLevel, ToString(), message);
        }

        public override string ToString()
        {
            return string.Format("SMSViewModel");
        }

        #region Design fields

        public string  SMSTo
        {
            get { return _smsTo; }
            set
            {
                _smsTo = value;
                OnPropertyChanged("SMSTo");
                RefreshView();
            }
        }

        public bool    SMSToError
        {
            get { return _smsToError; }
            set
            {
                _smsToError = value;
                OnPropertyChanged("SMSToError");
            }
        }

        public string  SMSContent
        {
            get { return _smsContent; }
            set
            {
                _smsContent = value;
                OnPropertyChanged("SMSContent");
                RefreshView();
            }
        }

        public bool    SendingSMS
        {
            get { return _sendingSMS; }
            set
            {
                _sendingSMS = value;
                OnPropertyChanged("SendingSMS");
                RefreshView();
            }
        }

        public bool    SendingDone
        {
            get { return _sendingDone; }
            set
            {
                _sendingDone = value;
                OnPropertyChanged("SendingDone");
                // Only true raises SendingCompleted; the reset to false at the start of a send
                // raises nothing.
                if (_sendingDone)
                {
                    OnSendingCompleted();
                }
            }
        }

        public event System.Action SendingCompleted;

        private void OnSendingCompleted()
        {
            // This setter runs on the background send task, so the event is marshalled to the UI
            // thread with a synchronous Invoke that blocks the task until handlers return.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Action(OnSendingCompleted));
                return;
            }
            if (SendingCompleted != null) SendingCompleted();
        }

        public string[] SendingFaildOn
        {
            get { return _sendingFaildOn; }
            private set
            {
                _sendingFaildOn = value;
                OnPropertyChanged("SendingFaildOn");
                // SendingFailed is derived from this array, so both bindings are notified.
                OnPropertyChanged("SendingFailed");
            }
        }

        public bool SendingFailed
        {
            get
            {
                return (SendingFaildOn.Length > 0);
            }
        }

        private void RefreshView()
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Action(RefreshView));
                return;
            }
            // Counts the whole comma-separated SMSTo string, not each number, and also requires
            // content, no send in progress and an open, authenticated session.
            CanSendSMS =
                   SMSTo.Length > 7
                && SMSContent.Length > 0
                && !SendingSMS
                && ConnectionEndpoint.Service.ConnectionState == Belverex.MUCConsumer.MUCConnectionState.Open
                && ConnectionEndpoint.Service.SessionState    == Belverex.MUCConsumer.MUCSessionState.AuthenticationPassed;
            SendSMSCommand.RaiseCanExecuteChanged();
        }
        #endregion

        #region Constructors

        public SMSViewModel()
        {
            // Verbose, so every trace message is written.
            TraceLevel = TraceLevel.Verbose;
            DisposeCommand = new RelayCommand(Dispose);
            SendSMSCommand = new RelayCommand(SendSMS, () => CanSendSMS);
            // Removed again only by DisposeCommand; until then the service keeps a reference to
            // this view model through the handler.
            ConnectionEndpoint.Service.SessionStateChanged +=Service_SessionStateChanged;
        }

        private void Service_SessionStateChanged(Belverex.MUCConsumer.MUCSessionStateChangedEvent e)
        {
            RefreshView();
        }

        #endregion

        #region Relay commands

        public RelayCommand SendSMSCommand { get; set; }
        /// <summary>
        /// Plain property without change notification; SendSMSCommand reads it through its
        /// predicate and RefreshView raises CanExecuteChanged.
        /// </summary>
        public bool         CanSendSMS     { get; set; }
        public RelayCommand DisposeCommand { get; set; }

        #endregion

        #region RelayCommands Functions

        private void Dispose(object obj)
        {
            ConnectionEndpoint.Service.SessionStateChanged -= Service_SessionStateChanged;
        }

        private void SendSMS(object obj)
        {
            if (SMSTo.Length < 7 || SMSContent.Length == 0) return;
            if (SendingSMS)                                 return;

            // A single invalid number aborts the whole send, so nothing goes out.
            SMSToError = !ValidateSMSTo(SMSTo);

            if (SMSToError)
            {
                ToTrace(TraceLevel.Error, "SendSMS - One or more SMS To mobile number failed validation");
                return;
            }
            ToTrace(TraceLevel.Info, "SendSMS - All SMS To mobile number is valid");
            // Set before the task starts, so a second call returns at the SendingSMS check above.
            SendingSMS = true;
            Task.Factory.StartNew(() => SendSMSContentTask(SMSTo, SMSContent));
        }

        private bool ValidateSMSTo(string smsTo)
        {
            // Empty entries are dropped, so "123,,456" checks two numbers; a string of only commas
            // yields none and All returns true.
            var tonumbers = smsTo.Split(new []{','}, System.StringSplitOptions.RemoveEmptyEntries);
            return tonumbers.All(to => Converting.ValidateSMSNumber(to));
        }

        private void SendSMSContentTask(string smsTo, string smsContent)
        {
            var tonumbers = smsTo.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            // Lazy: each number is normalized as the loop below reaches it.
            var NormalizedTonumbers = tonumbers.Select(t => Converting.NormalizationSMSNumber(t));

            SendingDone      = false;
            SendingSMS       = true;
            // Clears failures left over from an earlier send.
            SendingFaildOn   = new string[0];

            var failed = new List<string>();
            foreach (var to in NormalizedTonumbers)
            {
                try
                {
                    // Sending the SMS
                    var returnCode = ConnectionEndpoint.Service.SendSMS(to, smsContent);

                    // -1 marks a failed send; any other value is logged as the transaction id.
                    if (returnCode == -1)
                    {
                        failed.Add(to);
                        ToTrace(TraceLevel.Error, "SendSMSContent - Failed on " + to + ", transaction id is -1");
                    }
                    else
                    {
                        ToTrace(TraceLevel.Info, "SendSMSContent - " + to + ", transaction id is " + returnCode);
                    }
                }
                catch (Exception exp)
                {
                    failed.Add(to);
                    ToTrace(TraceLevel.Error, "SendSMSContent - Failed to " + to
                        + " Type:" + exp.GetType()
                        + ", Exception:" + exp.Message);
                }
            }
            // A partial failure leaves SendingDone false, so SendingCompleted is not raised; three
            // numbers with one failure give SendingDone false and SendingFaildOn holding that one
            // normalized number.
            SendingDone    = failed.Count == 0;
            SendingSMS     = false;
            // The reset at the start already emptied the array, so it is only assigned when
            // something failed.
            if (failed.Count > 0)
            {
                SendingFaildOn = failed.ToArray();
            }
        }


        #endregion
    }
}
