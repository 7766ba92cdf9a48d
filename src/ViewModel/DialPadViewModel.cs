/*
 * View model for a dial pad that places and clears calls through the shared
 * ConnectionEndpoint.Service. The constructor subscribes to the service's call-state event, and
 * only DisposeCommand unsubscribes. Each state event and each DialInput change recomputes, on the
 * UI thread, which of make-call and clear-call is enabled and shown. Making and clearing run the
 * service's Begin/End pairs and report the outcome through the MakeCallDone and ClearCallDone
 * delegates, which are invoked on the thread running the async callback.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Belverex;
using MUC.Common;
using NumberConverting = MUC.Common.NumberConverting;
using static MUC.Common.FileLogging;
using MUC.Framework;
using MUC.Implementation;

namespace MUC.ViewModel
{
    public class DialPadViewModel : ViewModelBase
    {
        #region Public Properties

        public TraceLevel TraceLevel { get; set; }

        /// <summary>
        /// The constructor sets Verbose, so every message at every level is written unless a caller
        /// lowers TraceLevel.
        /// </summary>
        internal void ToTrace(TraceLevel infoLevel, string message)
        {
            if( TraceLevel == TraceLevel.Off )
                return;

            if( TraceLevel >= infoLevel )
                Log.ProgramTraceLog(infoLevel, this.ToString(), message);
        }

        public override string ToString()
        {
            return String.Format("DialPadViewModel");
        }


        private string _dialInput = string.Empty;
        public string DialInput
        {
            get
            {
                return _dialInput;
            }
            set
            {
                _dialInput = value;
                OnPropertyChanged("DialInput");
                // Each keystroke re-evaluates whether a call can be made, since that depends on
                // DialInput's length.
                RefreshView();
            }
        }

        public event Action<MUCConsumer.MUCSimpleCSTAStateChangedEvent> CallStateChanged;

        private void Service_SimpleCSTAStateChanged(MUCConsumer.MUCSimpleCSTAStateChangedEvent e)
        {
            // State events can arrive off the UI thread. Invoke re-runs this method on the UI
            // thread and blocks until it finishes, and the early return keeps the work from
            // running twice.
            if( !Application.Current.Dispatcher.CheckAccess() )
            {
                Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => Service_SimpleCSTAStateChanged(e)));
                return;
            }

            ToTrace(TraceLevel.Info, "Service_SimpleCSTAStateChanged: " + e);
            RefreshView();

            // CallStateChanged is raised after the buttons are refreshed, and always on the UI
            // thread.
            var handler = CallStateChanged;
            if( handler != null )
                handler(e);
        }

        private void RefreshView()
        {
            if( !Application.Current.Dispatcher.CheckAccess() )
            {
                Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(RefreshView));
                return;
            }

            // Originated disables both and shows make-call. Established enables and shows
            // clear-call. ConnectionCleared, or no state yet, enables make-call only for three or
            // more characters ("12" no, "123" yes). Any other call state leaves the flags
            // unchanged.
            if( ConnectionEndpoint.Service.SimpleCSTAState != null )
                switch( ConnectionEndpoint.Service.SimpleCSTAState.CallState )
                {
                    case MUCConsumer.MUCSimpleCallState.Originated:
                        CanClearCall = false;
                        CanMakeCall = false;
                        ShowClearCall = false;
                        ShowMakeCall = true;
                        break;

                    case MUCConsumer.MUCSimpleCallState.Established:
                        CanClearCall = true;
                        CanMakeCall = false;
                        ShowClearCall = true;
                        ShowMakeCall = false;
                        break;

                    case MUCConsumer.MUCSimpleCallState.ConnectionCleared:
                        CanClearCall = false;
                        CanMakeCall = DialInput.Length > 2;
                        ShowClearCall = false;
                        ShowMakeCall = true;
                        break;
                }
            else
            {
                CanClearCall = false;
                CanMakeCall = DialInput.Length > 2;
                ShowClearCall = false;
                ShowMakeCall = true;
            }

            // CanMakeCall and CanClearCall raise no PropertyChanged, so these calls are what make
            // bound buttons re-query the command predicates.
            MakeCallCommand.RaiseCanExecuteChanged();
            ClearCallCommand.RaiseCanExecuteChanged();
        }

        #endregion


        #region Public Commands

        public DialPadViewModel()
        {
            TraceLevel = TraceLevel.Verbose;
            DisposeCommand = new RelayCommand(Dispose);
            MakeCallCommand = new RelayCommand(MakeCall, () => CanMakeCall);
            ShowMakeCall = true;
            ClearCallCommand = new RelayCommand(ClearCall, () => CanClearCall);
            // The shared service holds a reference to this view model through the handler until
            // DisposeCommand removes it.
            ConnectionEndpoint.Service.SimpleCSTAStateChanged += Service_SimpleCSTAStateChanged;
        }

        public RelayCommand MakeCallCommand { get; set; }

        /// <summary>
        /// Plain flag read by MakeCallCommand's predicate; changes reach the UI only through
        /// RefreshView's RaiseCanExecuteChanged.
        /// </summary>
        public bool CanMakeCall { get; set; }
        public bool ShowMakeCall
        {
            get
            {
                return _showMakeCall;
            }
            set
            {
                _showMakeCall = value;
                OnPropertyChanged("ShowMakeCall");
            }
        }

        public RelayCommand ClearCallCommand { get; set; }

        public bool CanClearCall { get; set; }

        public bool ShowClearCall
        {
            get
            {
                return _showClearCall;
            }
            set
            {
                _showClearCall = value;
                OnPropertyChanged("ShowClearCall");
            }
        }

        public RelayCommand DisposeCommand { get; set; }
        
        #endregion


        #region Public Command Methods

        private void Dispose(Object obj)
        {
            ConnectionEndpoint.Service.SimpleCSTAStateChanged -= Service_SimpleCSTAStateChanged;
        }


        /// <summary>
        /// Public delegate field invoked with EndMakeCall's result. It is not invoked when
        /// EndMakeCall throws.
        /// </summary>
        public Action<bool> MakeCallDone;

        private bool _showMakeCall;
        private void MakeCall(Object obj)
        {
            // Repeats the enable rule at execution time: a call starts only with no state or
            // ConnectionCleared.
            if( ConnectionEndpoint.Service.SimpleCSTAState != null )
                if( ConnectionEndpoint.Service.SimpleCSTAState.CallState != MUCConsumer.MUCSimpleCallState.ConnectionCleared )
                    return;

            // The number is normalized before dialling and before being logged.
            var dialString = NumberConverting.Converting.NormalizationRulesOut(DialInput);

            ToTrace(TraceLevel.Info, "MakeCall to:" + dialString);
            ConnectionEndpoint.Service.BeginMakeCall(dialString, MakeCallCallback, dialString);
        }

        private void MakeCallCallback(IAsyncResult ar)
        {
            try
            {
                // An exception here is logged, and MakeCallDone is then skipped.
                var endMakeCallResult = ConnectionEndpoint.Service.EndMakeCall(ar);
                if( endMakeCallResult ) ToTrace(TraceLevel.Info, "MakeCallCallback - Done");
                else ToTrace(TraceLevel.Error, "MakeCallCallback - Failed");
                var handler = MakeCallDone;
                if( handler != null )
                    handler(endMakeCallResult);
            }
            catch( Exception exception )
            {
                ToTrace(TraceLevel.Error, "MakeCallCallback - Type:" + exception.GetType() + ", Exception:" + exception.Message);
            }
        }


        /// <summary>
        /// Invoked with EndClearCall's result on the callback's thread, and skipped when
        /// EndClearCall throws.
        /// </summary>
        public Action<bool> ClearCallDone;

        private void ClearCall(Object obj)
        {
            // Clearing requires a known state that is Established; any other state returns
            // silently.
            if( ConnectionEndpoint.Service.SimpleCSTAState == null )
                return;
            if( ConnectionEndpoint.Service.SimpleCSTAState.CallState != MUCConsumer.MUCSimpleCallState.Established )
                return;

            ToTrace(TraceLevel.Info, "ClearCall");
            ConnectionEndpoint.Service.BeginClearCall(ClearCallCallback, null);
        }

        private void ClearCallCallback(IAsyncResult ar)
        {
            try
            {
                var endClearCallResult = ConnectionEndpoint.Service.EndClearCall(ar);
                if( endClearCallResult ) ToTrace(TraceLevel.Info, "ClearCallCallback - Done");
                else ToTrace(TraceLevel.Error, "ClearCallCallback - Failed");
                var handler = ClearCallDone;
                if( handler != null )
                    handler(endClearCallResult);
            }
            catch( Exception exception )
            {
                ToTrace(TraceLevel.Error, "ClearCallCallback - Type:" + exception.GetType() + ", Exception:" + exception.Message);
            }
        }

        #endregion

        private bool _showClearCall;
    }
}
