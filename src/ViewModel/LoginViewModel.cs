/*
 * Drives a two-step login by SMS code. SendSMSCommand starts a MUCConsumer connection to
 * ServiceIp. When the session asks for authentication, the normalized mobile number is sent as
 * both name and secret. After authentication passes, a random four-digit code is sent by SMS and
 * kept in ValidateSMSCode once the send returns a transaction id. LoginCommand is enabled only
 * when the typed SMSCode matches that code; it saves ServiceIp and the number to settings and
 * raises LoginSaveChanged. Changing ServiceIp or MobileNumber discards any pending code.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows;
using Belverex;
using MUC.Common;
using NumberConverting = MUC.Common.NumberConverting;
using static MUC.Common.FileLogging;
using MUC.Framework;

namespace MUC.ViewModel
{
    public class LoginViewModel : ViewModelBase
    {
        #region Public Trace Methods

        public TraceLevel TraceLevel { get; set; }

        internal void ToTrace(TraceLevel infoLevel, string message)
        {
            if( TraceLevel == TraceLevel.Off )
                return;

            if( TraceLevel >= infoLevel )
                Log.ProgramTraceLog(infoLevel, this.ToString(), message);
        }

        public override string ToString()
        {
            return String.Format("LoginViewModel");
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// One consumer is reused for every attempt; SendSMSCode starts it only while its
        /// connection state is Closed.
        /// </summary>
        private readonly MUCConsumer _userLogin = new MUCConsumer();

        private string _serviceIp = string.Empty;
        private string _mobileNumber = string.Empty;
        private string _smsCode = string.Empty;
        private string _validateSMSCode = string.Empty;

        #endregion

        #region Public Properties

        public string ServiceIp
        {
            get
            {
                return _serviceIp;
            }
            set
            {
                // Clearing the expected code also empties the typed code, so a code sent for the
                // previous address cannot log in.
                ValidateSMSCode = string.Empty;
                _serviceIp = value;
                OnPropertyChanged("ServiceIp");
                RefreshView();
            }
        }

        private bool _serviceIpError;
        public bool ServiceIpError
        {
            get
            {
                return _serviceIpError;
            }
            set
            {
                _serviceIpError = value;
                // The notification names the computed visibility property, which the view reads
                // from this flag.
                OnPropertyChanged("ServiceIpErrorVisibility");
            }
        }
        public Visibility ServiceIpErrorVisibility
        {
            get
            {
                return ServiceIpError == false ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private bool _sendingSMSCode;
        public bool SendingSMSCode
        {
            get
            {
                return _sendingSMSCode;
            }
            set
            {
                _sendingSMSCode = value;
                OnPropertyChanged("SendingSMSCodeVisibility");
            }
        }
        public Visibility SendingSMSCodeVisibility
        {
            get
            {
                return SendingSMSCode == false ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public string MobileNumber
        {
            get
            {
                return _mobileNumber;
            }
            set
            {
                ValidateSMSCode = string.Empty;
                _mobileNumber = value;
                OnPropertyChanged("MobileNumber");
                RefreshView();
            }
        }

        private bool _mobileError;
        public bool MobileError
        {
            get
            {
                return _mobileError;
            }
            set
            {
                _mobileError = value;
                OnPropertyChanged("MobileErrorVisibility");
            }
        }
        public Visibility MobileErrorVisibility
        {
            get
            {
                return MobileError == false ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public string SMSCode
        {
            get
            {
                return _smsCode;
            }
            set
            {
                _smsCode = value;
                OnPropertyChanged("SMSCode");
                RefreshView();
            }
        }
        /// <summary>
        /// Privately set only. Every assignment also empties SMSCode, whose setter calls
        /// RefreshView, so login is disabled until the user types the new code.
        /// </summary>
        public string ValidateSMSCode
        {
            get
            {
                return _validateSMSCode;
            }
            private set
            {
                SMSCode = string.Empty;
                _validateSMSCode = value;
                OnPropertyChanged("ValidateSMSCode");
            }
        }

        private bool _loginSaved;
        public bool LoginSaved
        {
            get
            {
                return _loginSaved;
            }
            set
            {
                _loginSaved = value;

                // Only a true value raises LoginSaveChanged; the false set at the start of
                // SendSMSCode raises nothing.
                if( _loginSaved )
                {
                    var handler = LoginSaveChanged;
                    if( handler != null )
                        handler();
                }
            }
        }

        private void RefreshView()
        {
            if( !Application.Current.Dispatcher.CheckAccess() )
            {
                Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(RefreshView));
                return;
            }

            // Sending needs a non-empty address and a number of at least 8 characters. Login needs
            // at least 4 typed characters equal to the expected code. For example, "0421" against
            // a stored "0421" enables it, while any input against an empty stored code does not.
            CanSendSMS = ServiceIp.Length > 0 && (MobileNumber.Length > 7);
            CanLogin = SMSCode.Length > 3 && SMSCode == ValidateSMSCode;

            SendSMSCommand.RaiseCanExecuteChanged();
            LoginCommand.RaiseCanExecuteChanged();
        }

        #endregion

        #region Public Event

        public LoginViewModel()
        {
            TraceLevel = TraceLevel.Verbose;
            SendSMSCommand = new RelayCommand(SendSMSCode, () => CanSendSMS);
            LoginCommand = new RelayCommand(Login, () => CanLogin);

            _userLogin.ConnectionStateChanged += UserLoginConnectionStateChanged;
            _userLogin.SessionStateChanged += UserLoginSessionStateChanged;
        }

        public RelayCommand SendSMSCommand { get; set; }
        public bool CanSendSMS { get; set; }


        public RelayCommand LoginCommand { get; set; }
        public bool CanLogin { get; set; }

        /// <summary>
        /// A broken connection stops the consumer and shows the service address error.
        /// </summary>
        private void UserLoginConnectionStateChanged(MUCConsumer.MUCConnectionStateChangedEvent e)
        {
            ToTrace(TraceLevel.Warning, "UserLoginConnectionStateChanged -" + e.ConnectionState);
            if( e.ConnectionState == MUCConsumer.MUCConnectionState.Broken )
            {
                e.Consumer.Stop();
                ServiceIpError = true;
            }
        }

        private void UserLoginSessionStateChanged(MUCConsumer.MUCSessionStateChangedEvent e)
        {
            ToTrace(TraceLevel.Warning, "UserLoginSessionStateChanged -" + e.SessionState);

            if( e.SessionState == MUCConsumer.MUCSessionState.AuthenticationInformation )
            {
                // Assigning through the property also clears ValidateSMSCode and SMSCode and
                // refreshes the commands.
                MobileNumber = NumberConverting.Converting.NormalizationRulesOut(MobileNumber);
                ToTrace(TraceLevel.Warning, "UserLoginSessionStateChanged - BeginAuthentication - LoginName:" + MobileNumber);
                // The normalized number is passed as both login name and secret, which is why
                // Login later saves it as both settings.
                _userLogin.BeginAuthentication(MUCConsumer.MUCSessionContext.Normal, AssemblySettings.Title, MobileNumber, MobileNumber, 45);
            }
            else if( e.SessionContext == MUCConsumer.MUCSessionContext.Normal && e.SessionState == MUCConsumer.MUCSessionState.AuthenticationPassed )
                BeginSendSMSCode();
            else if( e.SessionContext == MUCConsumer.MUCSessionContext.Normal && e.SessionState == MUCConsumer.MUCSessionState.AuthenticationFailed )
            {
                ToTrace(TraceLevel.Error, "UserLoginSessionStateChanged - Login failed");
                _userLogin.Stop();
                MobileError = true;
            }
            else ToTrace(TraceLevel.Error, "UserLoginSessionStateChanged - " + e.SessionState);
        }

        private void BeginSendSMSCode()
        {
            try
            {
                // Four random bytes are read as an unsigned integer, reduced modulo 10000 and
                // zero-padded. For example, 123456789 gives "6789", and 42 gives "0042".
                var randomBytes = new byte[4];
                using( var rng = new RNGCryptoServiceProvider() )
                    rng.GetBytes(randomBytes);
                ValidateSMSCode = string.Empty;
                var smsCode = (BitConverter.ToUInt32(randomBytes, 0) % 10000).ToString("0000");
                var mobileNumberDestination = NumberConverting.Converting.NormalizationSMSNumber(MobileNumber);
                // The code travels as the async state, and the callback reads it back from
                // ar.AsyncState.
                _userLogin.BeginSendSMS(mobileNumberDestination, mobileNumberDestination, smsCode, ar =>
                {
                    try
                    {
                        var transactionId = _userLogin.EndSendSMS(ar);
                        // Set once EndSendSMS returns, whether or not the send succeeded; it stays
                        // false if EndSendSMS throws.
                        SendingSMSCode = true;

                        // A transaction id of -1 marks a failed send, and the expected code stays
                        // empty, so login remains disabled.
                        if( transactionId != -1 )
                        {
                            ValidateSMSCode = (string)ar.AsyncState;
                            ToTrace(TraceLevel.Warning, "BeginSendSMSCode - SMS Code sent with TransactionId:" + transactionId);
                        }
                        else
                            ToTrace(TraceLevel.Error, "BeginSendSMSCode - SMS Code sending failed");
                    }
                    catch( Exception ex )
                    {
                        ToTrace(TraceLevel.Error, "BeginSendSMSCode - Type:" + ex.GetType() + ", Exception:" + ex.Message);
                    }
                    finally
                    {
                        // The connection is stopped after every send outcome, including
                        // exceptions.
                        _userLogin.Stop();
                    }
                }, smsCode);
            }
            catch( Exception ex )
            {
                ToTrace(TraceLevel.Error, "BeginSendSMSCode - Type:" + ex.GetType() + ", Exception:" + ex.Message);
                _userLogin.Stop();
            }
        }

        #endregion

        public event Action LoginSaveChanged;

        private void SendSMSCode(object obj)
        {
            // Clicks while a connection is still open are ignored.
            if( _userLogin.ConnectionState != MUCConsumer.MUCConnectionState.Closed )
                return;

            // Resets the flag without raising LoginSaveChanged, then hides both error messages
            // before a new attempt.
            LoginSaved = false;

            ServiceIpError = false;
            MobileError = false;
            _userLogin.Start(ServiceIp, 5310, false, 30);
        }

        private void Login(object obj)
        {
            // Checked again here because the command can run without going through CanExecute.
            if( SMSCode != ValidateSMSCode )
                return;

            // All three settings are written and saved together; LoginSequenceWindow skips login
            // on the next start only when all three are non-empty.
            Properties.Settings.Default.ServiceIp = ServiceIp;
            Properties.Settings.Default.LoginName = MobileNumber;
            Properties.Settings.Default.LoginWord = MobileNumber;
            Properties.Settings.Default.Save();

            LoginSaved = true;
        }
    }
}
